/*
 * 替身（stand-in）：Windows 的 dbghelp.dll。
 * 只实现 006_LdDumpCollect 调用的 MiniDumpReadDumpStream：
 * 读取内存中 minidump 的文件头与流目录，返回所请求的流。
 * 用 gcc 编译为 libdbghelp.so，放在程序旁边，Mono 以 [DllImport("dbghelp.dll")] 找到它。
 */
#include <stdint.h>
#include <stddef.h>

#define MINIDUMP_SIGNATURE 0x504d444du /* "MDMP" */

typedef struct {
    uint32_t Signature;
    uint32_t Version;
    uint32_t NumberOfStreams;
    uint32_t StreamDirectoryRva;
    uint32_t CheckSum;
    uint32_t TimeDateStamp;
    uint64_t Flags;
} MINIDUMP_HEADER;

typedef struct {
    uint32_t StreamType;
    uint32_t DataSize;
    uint32_t Rva;
} MINIDUMP_DIRECTORY;

int MiniDumpReadDumpStream(void *BaseOfDump, uint32_t StreamNumber, MINIDUMP_DIRECTORY **Dir,
                           void **StreamPointer, uint32_t *StreamSize)
{
    const MINIDUMP_HEADER *header = (const MINIDUMP_HEADER *)BaseOfDump;
    MINIDUMP_DIRECTORY *directory;
    uint32_t i;

    if (Dir) *Dir = NULL;
    if (StreamPointer) *StreamPointer = NULL;
    if (StreamSize) *StreamSize = 0;
    if (header == NULL || header->Signature != MINIDUMP_SIGNATURE)
        return 0;

    directory = (MINIDUMP_DIRECTORY *)((char *)BaseOfDump + header->StreamDirectoryRva);
    for (i = 0; i < header->NumberOfStreams; i++) {
        if (directory[i].StreamType == StreamNumber) {
            if (Dir) *Dir = &directory[i];
            if (StreamPointer) *StreamPointer = (char *)BaseOfDump + directory[i].Rva;
            if (StreamSize) *StreamSize = directory[i].DataSize;
            return 1;
        }
    }
    return 0;
}
