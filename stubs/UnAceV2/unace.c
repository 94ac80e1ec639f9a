/* Stand-in for UnAceV2.dll, the free UnAce library for Windows, which can't be had or loaded
   here. Built into libUnAceV2.so, where Mono finds it for DllImport("UnAceV2.dll"). It exports
   only the functions that AceDllWrapped.AceWrap calls, with the structure layouts it passes
   (the SDK's, packed to one byte), and works on real ACE archives: it checks the main and file
   headers' CRCs, lists the entries that match the file list, and extracts stored entries
   (method 0), creating their folders and checking their CRC32. Compressed (LZ77, v2.0) and
   encrypted entries are not decoded: each is reported through the error callback and skipped.
   As on Windows, "*.*" matches every entry, and a backslash in an entry name or a destination
   is a folder separator. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define ACE_CALLBACK_OPERATION_LIST     0
#define ACE_CALLBACK_OPERATION_EXTRACT  3
#define ACE_CALLBACK_RETURN_OK          0
#define ACE_CALLBACK_RETURN_NO          1
#define ACE_CALLBACK_RETURN_CANCEL      2
#define ACE_CALLBACK_TYPE_ARCHIVE       1
#define ACE_CALLBACK_TYPE_ARCHIVEDFILE  2
#define ACE_CALLBACK_TYPE_PROGRESS      7
#define ACE_CALLBACK_TYPE_CRCCHECK      8
#define ACE_CALLBACK_ERROR_OPENARCHIVEREAD 0x226
#define ACE_CALLBACK_ERROR_ARCHIVEBROKEN   0x22c
#define ACE_CALLBACK_ERROR_NOFILES         0x22e
#define ACE_CALLBACK_ERROR_ISNOTANARCHIVE  0x22f
#define ACE_CALLBACK_ERROR_WRITE           0x244
#define ACE_CALLBACK_ERROR_OPENWRITE       0x246
#define ACE_CALLBACK_ERROR_METHOD          0x24a
#define ACE_CALLBACK_REQUEST_OVERWRITE     0x340
#define ACE_CALLBACK_STATE_STARTFILE       0x410
#define ACE_CALLBACK_STATE_PROGRESS        0x420
#define ACE_CALLBACK_STATE_ENDCRCCHECK     0x430
#define ACE_ERROR_NOERROR 0
#define ACE_ERROR_FILES   2
#define ACE_ERROR_FOUND   3
#define ACE_ERROR_OPEN    5
#define ACE_ERROR_READ    6
#define ACE_ERROR_WRITE   7
#define ACE_ERROR_CRC     9
#define ACE_ERROR_OTHER   10
#define ACE_ERROR_USER    255

#define ACE_FILEFLAG_PASSWORD 16384
#define ATTRIBUTE_DIRECTORY   0x10

typedef int32_t (*tCallbackProc)(void *);

#pragma pack(push, 1)
typedef struct { char *Buf; uint32_t BufSize, State; } tACECommentStruc;

typedef struct
{
  void *Obj;
  uint32_t MaxArchiveTestBytes, MaxFileBufSize;
  tACECommentStruc Comment;
  char *DecryptPassword;
  int32_t UseVBStructures;
  char Reserved1[60];
  char *EncryptPassword, *TempDir, *KeyPath, *UserAV, *IsGeneralKey;
  void *OwnerWindow;
  uint32_t CompressionLevel;
  char Reserved2[56];
  tCallbackProc InfoCallbackProc, ErrorCallbackProc, RequestCallbackProc, StateCallbackProc;
  char Reserved3[64];
} tACEGlobalDataStruc;

typedef struct
{
  char *ArchiveName;
  uint32_t VolumeNumber, Flags, HostCreated, TimeCreated, VersionCreated, VersionExtract;
  char *AV;
  char Reserved[64];
} tACEArchiveDataStruc;

typedef struct
{
  char *SourceFileName, *DestinationFileName;
  uint32_t Flags, CRC32, Method, Dictionary;
  uint64_t CompressedSize, Size;
  uint32_t Time, Attributes;
  char Reserved[64];
} tACEFileDataStruc;

typedef struct
{
  char *Addr;
  uint32_t Size;
  uint64_t TotalProcessedSize, TotalCompressedSize, TotalSize, FileProcessedSize, FileCompressedSize, FileSize;
} tACEProgressDataStruc;

typedef struct
{
  char *SourceDir, *FileList, *ExcludeList;
  int32_t FullMatch, RecurseSubDirs;
  char Reserved[60];
} tACEFilesStruc;

typedef struct { tACEGlobalDataStruc GlobalData; char Reserved[64]; } tACEInitDllStruc;
typedef struct { tACEArchiveDataStruc *ArchiveData; char Reserved[64]; } tACEReadArchiveDataStruc;
typedef struct { tACEFilesStruc Files; char Reserved[64]; } tACEListStruc;

typedef struct
{
  tACEFilesStruc Files;
  char *DestinationDir;
  int32_t ExcludePath;
  char *DecryptPassword;
  char Reserved[64];
} tACEExtractStruc;

/* What every callback gets: the members of the SDK's callback unions share this start, and the
   progress data pointer and the CRC result stand in the same place. */
typedef struct
{
  uint32_t StructureType, Code, Operation;
  tACEGlobalDataStruc *GlobalData;
  tACEArchiveDataStruc *ArchiveData;
  tACEFileDataStruc *FileData;
  union { tACEProgressDataStruc *ProgressData; int32_t CRCOk; } Last;
} tACECallbackStruc;
#pragma pack(pop)

static tACEGlobalDataStruc Global;
static tACEArchiveDataStruc Archive;
static char ArchiveName[4096];
static uint32_t CrcTable[256];

/* ACE keeps the CRC32 register as it stands, without the final inversion; a header's CRC16 is
   its low half. */
static uint32_t Crc32(uint32_t crc, const unsigned char *data, size_t size)
{
  if (!CrcTable[1])
    for (uint32_t n = 0; n < 256; n++)
    {
      uint32_t c = n;
      for (int k = 0; k < 8; k++)
        c = c & 1 ? (c >> 1) ^ 0xEDB88320 : c >> 1;
      CrcTable[n] = c;
    }
  while (size--)
    crc = CrcTable[(crc ^ *data++) & 0xff] ^ (crc >> 8);
  return crc;
}

static uint16_t Get16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t Get32(const unsigned char *p) { return Get16(p) | (uint32_t)Get16(p + 2) << 16; }
static uint64_t Get64(const unsigned char *p) { return Get32(p) | (uint64_t)Get32(p + 4) << 32; }

static int32_t Callback(tCallbackProc proc, uint32_t type, uint32_t code, uint32_t operation,
                        tACEFileDataStruc *file, tACEProgressDataStruc *progress, int32_t crcOk)
{
  tACECallbackStruc callback = { type, code, operation, &Global, &Archive, file, { progress } };
  if (type == ACE_CALLBACK_TYPE_CRCCHECK)
    callback.Last.CRCOk = crcOk;
  return proc ? proc(&callback) : ACE_CALLBACK_RETURN_CANCEL;
}

static int32_t Error(uint32_t code, uint32_t operation, tACEFileDataStruc *file)
{
  return Callback(Global.ErrorCallbackProc, file ? ACE_CALLBACK_TYPE_ARCHIVEDFILE : ACE_CALLBACK_TYPE_ARCHIVE, code, operation, file, NULL, 0);
}

static int32_t State(uint32_t type, uint32_t code, uint32_t operation, tACEFileDataStruc *file, tACEProgressDataStruc *progress, int32_t crcOk)
{
  return Global.StateCallbackProc ? Callback(Global.StateCallbackProc, type, code, operation, file, progress, crcOk) : ACE_CALLBACK_RETURN_OK;
}

/* Reads one header block into header (from its type byte on): 1 when read, 0 at the end of the
   archive, -1 when it is cut short or its CRC16 is wrong. */
static int ReadBlock(FILE *f, unsigned char *header, uint16_t *size)
{
  unsigned char start[4];
  size_t got = fread(start, 1, 4, f);
  if (got == 0)
    return 0;
  *size = Get16(start + 2);
  if (got < 4 || *size < 3 || fread(header, 1, *size, f) != *size)
    return -1;
  return (Crc32(0xFFFFFFFF, header, *size) & 0xFFFF) == Get16(start) ? 1 : -1;
}

/* Opens the archive and reads its main header into Archive; NULL when it is not an archive. */
static FILE *OpenArchive(const char *name, uint32_t operation, int *result)
{
  static unsigned char header[65536];
  uint16_t size;
  FILE *f = fopen(name, "rb");

  snprintf(ArchiveName, sizeof ArchiveName, "%s", name);
  memset(&Archive, 0, sizeof Archive);
  Archive.ArchiveName = ArchiveName;
  if (!f)
  {
    Error(ACE_CALLBACK_ERROR_OPENARCHIVEREAD, operation, NULL);
    *result = ACE_ERROR_FOUND;
    return NULL;
  }
  if (ReadBlock(f, header, &size) != 1 || size < 26 || header[0] != 0 || memcmp(header + 3, "**ACE**", 7))
  {
    fclose(f);
    Error(ACE_CALLBACK_ERROR_ISNOTANARCHIVE, operation, NULL);
    *result = ACE_ERROR_OTHER;
    return NULL;
  }
  Archive.Flags = Get16(header + 1);
  Archive.VersionExtract = header[10];
  Archive.VersionCreated = header[11];
  Archive.HostCreated = header[12];
  Archive.VolumeNumber = header[13];
  Archive.TimeCreated = Get32(header + 14);
  *result = ACE_ERROR_NOERROR;
  return f;
}

/* Wildcard match, * and ? as on Windows, without regard to case or to the kind of slash. */
static int Match(const char *mask, const char *name)
{
  for (; *mask; mask++, name++)
  {
    if (*mask == '*')
    {
      for (; *name; name++)
        if (Match(mask + 1, name))
          return 1;
      return Match(mask + 1, name);
    }
    if (!*name)
      return 0;
    char m = *mask == '\\' ? '/' : tolower((unsigned char)*mask);
    char n = *name == '\\' ? '/' : tolower((unsigned char)*name);
    if (m != '?' && m != n)
      return 0;
  }
  return !*name;
}

/* The file list holds masks separated by carriage returns. */
static int InFileList(const char *list, const char *name)
{
  char mask[4096];
  while (list && *list)
  {
    size_t length = strcspn(list, "\r\n");
    snprintf(mask, sizeof mask, "%.*s", (int)length, list);
    if (!strcmp(mask, "*.*") || (length && Match(mask, name)))
      return 1;
    list += length + (list[length] != 0);
  }
  return 0;
}

static void MakeFolders(char *path)
{
  for (char *p = path + 1; *p; p++)
    if (*p == '/')
    {
      *p = 0;
      mkdir(path, 0777);
      *p = '/';
    }
}

/* Writes a stored entry to its destination, reporting progress; returns the CRC check's result,
   or -1 when the file can't be written. */
static int ExtractStored(FILE *f, FILE *out, tACEFileDataStruc *file)
{
  unsigned char buffer[65536];
  tACEProgressDataStruc progress = { (char *)buffer, 0, 0, file->CompressedSize, file->Size, 0, 0, file->Size };
  uint32_t crc = 0xFFFFFFFF;

  while (progress.FileProcessedSize < file->Size)
  {
    uint64_t left = file->Size - progress.FileProcessedSize;
    progress.Size = fread(buffer, 1, left < sizeof buffer ? left : sizeof buffer, f);
    if (!progress.Size || fwrite(buffer, 1, progress.Size, out) != progress.Size)
      return -1;
    crc = Crc32(crc, buffer, progress.Size);
    progress.FileProcessedSize += progress.Size;
    progress.FileCompressedSize = progress.TotalCompressedSize = progress.TotalProcessedSize = progress.FileProcessedSize;
    if (State(ACE_CALLBACK_TYPE_PROGRESS, ACE_CALLBACK_STATE_PROGRESS, ACE_CALLBACK_OPERATION_EXTRACT, file, &progress, 0) == ACE_CALLBACK_RETURN_CANCEL)
      return -1;
  }
  if (file->Size == 0)
    State(ACE_CALLBACK_TYPE_PROGRESS, ACE_CALLBACK_STATE_PROGRESS, ACE_CALLBACK_OPERATION_EXTRACT, file, &progress, 0);
  return crc == file->CRC32;
}

/* Walks the file headers, passing each entry that matches the file list to the state callback;
   when extract is given, also writes it below the destination. */
static int Process(char *archiveName, tACEFilesStruc *files, tACEExtractStruc *extract)
{
  static unsigned char header[65536];
  char name[4096], destination[8192];
  uint32_t operation = extract ? ACE_CALLBACK_OPERATION_EXTRACT : ACE_CALLBACK_OPERATION_LIST;
  int result, found = 0, read;
  uint16_t size;
  FILE *f = OpenArchive(archiveName, operation, &result);

  if (!f)
    return result;
  while ((read = ReadBlock(f, header, &size)) == 1)
  {
    uint16_t flags = Get16(header + 1);
    int wide = header[0] == 3;
    uint64_t addSize = 0;

    if (flags & 1)
      addSize = wide ? Get64(header + 3) : Get32(header + 3);
    if (header[0] != 1 && header[0] != 3)
    {
      fseek(f, addSize, SEEK_CUR);
      continue;
    }

    const unsigned char *p = header + (wide ? 19 : 11);
    uint16_t nameSize = Get16(p + 18);
    tACEFileDataStruc file = { name, destination, flags, Get32(p + 8), p[12], 0, addSize, wide ? Get64(header + 11) : Get32(header + 7), Get32(p), Get32(p + 4) };
    snprintf(name, sizeof name, "%.*s", (int)nameSize, (const char *)p + 20);
    long next = ftell(f) + addSize;

    if (!InFileList(files->FileList, name))
    {
      fseek(f, next, SEEK_SET);
      continue;
    }
    found = 1;
    if (State(ACE_CALLBACK_TYPE_ARCHIVEDFILE, ACE_CALLBACK_STATE_STARTFILE, operation, &file, NULL, 0) == ACE_CALLBACK_RETURN_CANCEL)
      result = ACE_ERROR_USER;
    else if (extract && (file.Method != 0 || (flags & ACE_FILEFLAG_PASSWORD)))
    {
      if (Error(ACE_CALLBACK_ERROR_METHOD, operation, &file) == ACE_CALLBACK_RETURN_CANCEL)
        result = ACE_ERROR_USER;
    }
    else if (extract)
    {
      const char *entry = name, *last = strrchr(name, '\\');
      if (extract->ExcludePath && last)
        entry = last + 1;
      size_t dirLength = strlen(extract->DestinationDir);
      snprintf(destination, sizeof destination, "%s%s%s", extract->DestinationDir,
               dirLength && strchr("/\\", extract->DestinationDir[dirLength - 1]) ? "" : "/", entry);
      for (char *s = destination; *s; s++)
        if (*s == '\\')
          *s = '/';
      MakeFolders(destination);

      struct stat existing;
      int32_t answer = ACE_CALLBACK_RETURN_OK;
      if (file.Attributes & ATTRIBUTE_DIRECTORY)
        mkdir(destination, 0777);
      else
      {
        if (stat(destination, &existing) == 0)
          answer = Callback(Global.RequestCallbackProc, ACE_CALLBACK_TYPE_ARCHIVEDFILE, ACE_CALLBACK_REQUEST_OVERWRITE, operation, &file, NULL, 0);
        if (answer == ACE_CALLBACK_RETURN_CANCEL)
          result = ACE_ERROR_USER;
        else if (answer == ACE_CALLBACK_RETURN_OK)
        {
          FILE *out = fopen(destination, "wb");
          int crcOk = out ? ExtractStored(f, out, &file) : -1;
          if (out)
            fclose(out);
          if (crcOk < 0)
          {
            Error(out ? ACE_CALLBACK_ERROR_WRITE : ACE_CALLBACK_ERROR_OPENWRITE, operation, &file);
            result = ACE_ERROR_WRITE;
          }
          else
          {
            State(ACE_CALLBACK_TYPE_CRCCHECK, ACE_CALLBACK_STATE_ENDCRCCHECK, operation, &file, NULL, crcOk);
            if (!crcOk)
              result = ACE_ERROR_CRC;
          }
        }
      }
    }
    if (result == ACE_ERROR_USER)
      break;
    fseek(f, next, SEEK_SET);
  }
  fclose(f);
  if (read < 0)
  {
    Error(ACE_CALLBACK_ERROR_ARCHIVEBROKEN, operation, NULL);
    return ACE_ERROR_READ;
  }
  if (!found)
  {
    Error(ACE_CALLBACK_ERROR_NOFILES, operation, NULL);
    return ACE_ERROR_FILES;
  }
  return result;
}

int32_t ACEInitDll(tACEInitDllStruc *DllData)
{
  Global = DllData->GlobalData;
  return ACE_ERROR_NOERROR;
}

int32_t ACEReadArchiveData(char *ArchiveName, tACEReadArchiveDataStruc *ArchiveData)
{
  int result;
  FILE *f = OpenArchive(ArchiveName, ACE_CALLBACK_OPERATION_LIST, &result);

  ArchiveData->ArchiveData = f ? &Archive : NULL;
  if (f)
    fclose(f);
  return result;
}

int32_t ACEList(char *ArchiveName, tACEListStruc *List)
{
  return Process(ArchiveName, &List->Files, NULL);
}

int32_t ACEExtract(char *ArchiveName, tACEExtractStruc *Extract)
{
  return Process(ArchiveName, &Extract->Files, Extract);
}
