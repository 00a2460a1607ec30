/*
 * Maps one credential-store record between managed properties and the native CREDENTIALW layout.
 * Save marshals the password, attributes and strings into unmanaged memory, calls CredWriteW and
 * frees what it allocated. Load calls CredReadW for Target and Type, copies every field and
 * attribute into managed values, then releases the native buffer with CredFree. Delete removes the
 * record under the same key, so Target and Type must be set before Load or Delete.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace DRARORO.ALM.CredentialManager.Internal
{
    /// <summary>
    /// One record of the Windows credential store, written, read and deleted through advapi32.dll.
    /// The password is kept as the UTF-16 credential blob and Description as the comment.
    /// </summary>
    internal class CredentialRecord : IDisposable
    {
        public string Target { get; set; }
        public string TargetAlias { get; set; }
        public string Description { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Generic is the default, so a record is read, written and deleted as a generic credential
        /// unless another type is set.
        /// </summary>
        public CredentialType Type { get; set; } = CredentialType.Generic;
        public PersistenceType PersistenceType { get; set; }
        /// <summary>
        /// Keys are attribute keywords and values their raw bytes; Save writes them in enumeration
        /// order and Load replaces the whole dictionary.
        /// </summary>
        public Dictionary<string, byte[]> Attributes { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// Unmanaged size of one attribute entry, used as the stride of the contiguous attribute
        /// array both when writing and when reading it.
        /// </summary>
        static readonly int attributeSize = Marshal.SizeOf(typeof(NativeCredentialAttribute));

        public bool Save()
        {
            // The password is stored as UTF-16 bytes, two per character, so a null or empty
            // password gives a zero-length blob and "abc" gives 6 bytes.
            byte[] blob = Encoding.Unicode.GetBytes(Password ?? string.Empty);
            IntPtr blobPtr = Marshal.AllocHGlobal(blob.Length);
            // One block holds all attribute entries side by side; with no attributes the block has
            // zero size and AttributeCount is 0.
            IntPtr attributesPtr = Marshal.AllocHGlobal(attributeSize * Attributes.Count);
            var values = new List<IntPtr>();
            try
            {
                Marshal.Copy(blob, 0, blobPtr, blob.Length);
                foreach (var attribute in Attributes)
                {
                    IntPtr valuePtr = Marshal.AllocHGlobal(attribute.Value.Length);
                    Marshal.Copy(attribute.Value, 0, valuePtr, attribute.Value.Length);
                    // StructureToPtr also marshals the Keyword string into unmanaged memory;
                    // fDeleteOld is false because the slot is freshly allocated and holds nothing
                    // to free.
                    Marshal.StructureToPtr(new NativeCredentialAttribute
                                           {
                                               Keyword = attribute.Key,
                                               ValueSize = (uint) attribute.Value.Length,
                                               Value = valuePtr
                                           },
                                           attributesPtr + values.Count * attributeSize,
                                           false);
                    // values.Count doubles as the number of entries written so far, giving the
                    // next slot offset and telling the cleanup how many entries to destroy if a
                    // copy fails partway.
                    values.Add(valuePtr);
                }

                var credential = new NativeCredential
                {
                    Type = Type,
                    TargetName = Target,
                    Comment = Description,
                    CredentialBlobSize = (uint) blob.Length,
                    CredentialBlob = blobPtr,
                    Persist = PersistenceType,
                    AttributeCount = (uint) Attributes.Count,
                    Attributes = attributesPtr,
                    TargetAlias = TargetAlias,
                    UserName = Username
                };
                return CredWrite(ref credential, 0);
            }
            finally
            {
                // DestroyStructure frees the marshalled Keyword string of each written entry
                // before its value buffer and the two blocks are released.
                for (int i = 0; i < values.Count; i++)
                {
                    Marshal.DestroyStructure(attributesPtr + i * attributeSize, typeof(NativeCredentialAttribute));
                    Marshal.FreeHGlobal(values[i]);
                }
                Marshal.FreeHGlobal(attributesPtr);
                Marshal.FreeHGlobal(blobPtr);
            }
        }

        /// <summary>
        /// Reads the record of this Target and Type, replacing every property and the attributes.
        /// </summary>
        public bool Load()
        {
            // On failure nothing is changed and false is returned, so the properties keep whatever
            // they held before.
            if (!CredRead(Target, Type, 0, out IntPtr credentialPtr))
                return false;

            try
            {
                var credential = (NativeCredential) Marshal.PtrToStructure(credentialPtr, typeof(NativeCredential));
                Target = credential.TargetName;
                Type = credential.Type;
                PersistenceType = credential.Persist;
                Description = credential.Comment;
                TargetAlias = credential.TargetAlias;
                Username = credential.UserName;
                // CredentialBlobSize counts bytes, so it is halved to get UTF-16 characters: a
                // 16-byte blob gives an 8-character password.
                Password = credential.CredentialBlobSize == 0
                    ? string.Empty
                    : Marshal.PtrToStringUni(credential.CredentialBlob, (int) credential.CredentialBlobSize / 2);

                // Entries already in the dictionary are dropped so the result holds only what the
                // stored record has.
                Attributes.Clear();
                for (int i = 0; i < credential.AttributeCount; i++)
                {
                    var attribute = (NativeCredentialAttribute) Marshal.PtrToStructure(
                        credential.Attributes + i * attributeSize, typeof(NativeCredentialAttribute));
                    var value = new byte[attribute.ValueSize];
                    if (value.Length > 0)
                        Marshal.Copy(attribute.Value, value, 0, value.Length);
                    Attributes[attribute.Keyword] = value;
                }
                return true;
            }
            finally
            {
                // Every field has been copied into managed values above, so the buffer CredReadW
                // allocated is released here even when copying throws.
                CredFree(credentialPtr);
            }
        }

        public bool Delete()
        {
            return CredDelete(Target, Type, 0);
        }

        /// <summary>
        /// Only drops the password and attribute references held by this object; the stored record
        /// is left as it is.
        /// </summary>
        public void Dispose()
        {
            Password = null;
            Attributes.Clear();
        }

        #region // advapi32 //
        /// <summary>
        /// Field order and types follow the Win32 CREDENTIALW structure and must not change, since
        /// the struct is marshalled sequentially; strings marshal as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct NativeCredential
        {
            public uint Flags;
            public CredentialType Type;
            public string TargetName;
            public string Comment;
            public FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public PersistenceType Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct NativeCredentialAttribute
        {
            public string Keyword;
            public uint Flags;
            public uint ValueSize;
            public IntPtr Value;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredWrite(ref NativeCredential credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredRead(string target, CredentialType type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredDelete(string target, CredentialType type, uint flags);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern void CredFree(IntPtr buffer);
        #endregion
    }
}
