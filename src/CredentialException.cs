/*
 * Defines the exception types that credential store operations throw, with CredentialException as
 * the common base so callers can catch every kind with one clause. CredentialManager.ProcessFault
 * builds these types through Activator with a single string argument, so each type passed there
 * needs a public (string message) constructor. Only the base type also accepts an inner exception.
 */
using System;

namespace DRARORO.ALM.CredentialManager
{
    public class CredentialException : Exception
    {
        public CredentialException()
        {
        }

        public CredentialException(string message) : base(message)
        {
        }

        public CredentialException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CredentialIsDisabledException : CredentialException
    {
        public CredentialIsDisabledException()
        {
        }

        public CredentialIsDisabledException(string message) : base(message)
        {
        }
    }

    public class CredentialRecordIsInvalidException : CredentialException
    {
        public CredentialRecordIsInvalidException()
        {
        }

        public CredentialRecordIsInvalidException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Derives from CredentialRecordIsInvalidException, so a handler for invalid records also
    /// catches this one.
    /// </summary>
    public class CredentialRequiredAttributesIsMissing : CredentialRecordIsInvalidException
    {
        public CredentialRequiredAttributesIsMissing()
        {
        }

        public CredentialRequiredAttributesIsMissing(string message) : base(message)
        {
        }
    }

    public class CredentialNotFoundException : CredentialException
    {
        public CredentialNotFoundException()
        {
        }

        public CredentialNotFoundException(string message) : base(message)
        {
        }
    }

    public class CredentialInvalidCertificateFindType : CredentialException
    {
        public CredentialInvalidCertificateFindType()
        {
        }

        public CredentialInvalidCertificateFindType(string message) : base(message)
        {
        }
    }
}
