/*
 * Stand-in for the Windows credential store (advapi32.dll), which can't be had off Windows.
 * Built as libadvapi32.so beside the assembly, so that DllImport("advapi32.dll") finds it.
 * It offers CredWriteW, CredReadW, CredDeleteW and CredFree with the Windows struct layout,
 * and keeps each record, by target name and type, in a file of its own under
 * $HOME/.credential-store.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

typedef struct {
    DWORD dwLowDateTime;
    DWORD dwHighDateTime;
} FILETIME;

typedef struct {
    WCHAR *Keyword;
    DWORD Flags;
    DWORD ValueSize;
    unsigned char *Value;
} CREDENTIAL_ATTRIBUTEW;

typedef struct {
    DWORD Flags;
    DWORD Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    FILETIME LastWritten;
    DWORD CredentialBlobSize;
    unsigned char *CredentialBlob;
    DWORD Persist;
    DWORD AttributeCount;
    CREDENTIAL_ATTRIBUTEW *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

#define NO_FIELD 0xFFFFFFFFu
#define ALIGNED(n) (((n) + 7u) & ~7u)

static size_t wide_length(const WCHAR *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    return length;
}

/* The record's file: the store folder, then the type and the target's UTF-16 units in hex. */
static char *record_path(const WCHAR *target, DWORD type)
{
    const char *home = getenv("HOME");
    size_t length;
    char *path, *end;

    if (target == NULL || home == NULL)
        return NULL;
    length = wide_length(target);
    path = malloc(strlen(home) + 32 + 4 * length);
    end = path + sprintf(path, "%s/.credential-store", home);
    mkdir(path, 0700);
    end += sprintf(end, "/%u-", type);
    for (size_t i = 0; i < length; i++)
        end += sprintf(end, "%04x", target[i]);
    return path;
}

/* A field is its size (NO_FIELD for a null pointer), then its bytes padded to eight. */
static void write_field(FILE *file, const void *data, DWORD size)
{
    static const char padding[8];
    DWORD marker = data ? size : NO_FIELD;

    fwrite(&marker, sizeof marker, 1, file);
    fwrite(padding, 1, 4, file);
    if (data) {
        fwrite(data, 1, size, file);
        fwrite(padding, 1, ALIGNED(size) - size, file);
    }
}

static void write_text(FILE *file, const WCHAR *text)
{
    write_field(file, text, text ? (wide_length(text) + 1) * sizeof(WCHAR) : 0);
}

static unsigned char *read_field(unsigned char **cursor, unsigned char *end, DWORD *size)
{
    DWORD marker;
    unsigned char *data;

    if (end - *cursor < 8)
        return NULL;
    memcpy(&marker, *cursor, sizeof marker);
    *cursor += 8;
    if (size)
        *size = 0;
    if (marker == NO_FIELD || (size_t) (end - *cursor) < ALIGNED(marker))
        return NULL;
    data = *cursor;
    *cursor += ALIGNED(marker);
    if (size)
        *size = marker;
    return data;
}

BOOL CredWriteW(const CREDENTIALW *credential, DWORD flags)
{
    char *path = record_path(credential->TargetName, credential->Type);
    FILE *file = path ? fopen(path, "wb") : NULL;
    DWORD header[4] = { credential->Flags, credential->Type, credential->Persist, credential->AttributeCount };

    (void) flags;
    free(path);
    if (file == NULL)
        return 0;
    write_field(file, header, sizeof header);
    write_text(file, credential->TargetName);
    write_text(file, credential->Comment);
    write_field(file, credential->CredentialBlob, credential->CredentialBlobSize);
    write_text(file, credential->TargetAlias);
    write_text(file, credential->UserName);
    for (DWORD i = 0; i < credential->AttributeCount; i++) {
        const CREDENTIAL_ATTRIBUTEW *attribute = &credential->Attributes[i];
        write_text(file, attribute->Keyword);
        write_field(file, &attribute->Flags, sizeof attribute->Flags);
        write_field(file, attribute->Value, attribute->ValueSize);
    }
    return fclose(file) == 0;
}

/* The answer is one block: the struct, its attributes, then the file's bytes they point into. */
BOOL CredReadW(const WCHAR *target, DWORD type, DWORD flags, CREDENTIALW **credential)
{
    char *path = record_path(target, type);
    FILE *file = path ? fopen(path, "rb") : NULL;
    unsigned char *block, *cursor, *end;
    CREDENTIALW *result;
    DWORD *header, count;
    size_t head;
    long size;

    (void) flags;
    free(path);
    if (file == NULL)
        return 0;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    if (size < 24 || fseek(file, 8 + 3 * sizeof(DWORD), SEEK_SET) != 0
        || fread(&count, sizeof count, 1, file) != 1) {
        fclose(file);
        return 0;
    }
    head = ALIGNED(sizeof(CREDENTIALW) + count * sizeof(CREDENTIAL_ATTRIBUTEW));
    block = calloc(1, head + size);
    rewind(file);
    if (fread(block + head, 1, size, file) != (size_t) size) {
        fclose(file);
        free(block);
        return 0;
    }
    fclose(file);

    result = (CREDENTIALW *) block;
    cursor = block + head;
    end = cursor + size;
    header = (DWORD *) read_field(&cursor, end, NULL);
    result->Flags = header[0];
    result->Type = header[1];
    result->Persist = header[2];
    result->AttributeCount = count;
    result->Attributes = count ? (CREDENTIAL_ATTRIBUTEW *) (block + sizeof(CREDENTIALW)) : NULL;
    result->TargetName = (WCHAR *) read_field(&cursor, end, NULL);
    result->Comment = (WCHAR *) read_field(&cursor, end, NULL);
    result->CredentialBlob = read_field(&cursor, end, &result->CredentialBlobSize);
    result->TargetAlias = (WCHAR *) read_field(&cursor, end, NULL);
    result->UserName = (WCHAR *) read_field(&cursor, end, NULL);
    for (DWORD i = 0; i < count; i++) {
        CREDENTIAL_ATTRIBUTEW *attribute = &result->Attributes[i];
        DWORD *attributeFlags;
        attribute->Keyword = (WCHAR *) read_field(&cursor, end, NULL);
        attributeFlags = (DWORD *) read_field(&cursor, end, NULL);
        attribute->Flags = attributeFlags ? *attributeFlags : 0;
        attribute->Value = read_field(&cursor, end, &attribute->ValueSize);
    }
    *credential = result;
    return 1;
}

BOOL CredDeleteW(const WCHAR *target, DWORD type, DWORD flags)
{
    char *path = record_path(target, type);
    BOOL deleted = path != NULL && unlink(path) == 0;

    (void) flags;
    free(path);
    return deleted;
}

void CredFree(void *buffer)
{
    free(buffer);
}
