/*
 * Stand-in for the proprietary Oodle library (liboo2corelinux64.so), which cannot be had here.
 * It exports OodleLZ_Compress and OodleLZ_Decompress with the parameter lists that OodleNative.cs
 * calls, and packs with the system zlib instead of Oodle's codecs: saves it writes are readable by
 * this stand-in only, not by Palworld. The compressor, level and remaining arguments are ignored.
 */
#include <zlib.h>

long long OodleLZ_Compress(int compressor, const unsigned char *rawBuf, long long rawLen, unsigned char *compBuf,
                           int level, void *options, void *dictionaryBase, void *lrm, void *scratchMem,
                           long long scratchSize)
{
    uLongf compLen = compressBound((uLong)rawLen);
    if (compress(compBuf, &compLen, rawBuf, (uLong)rawLen) != Z_OK) return -1;
    return (long long)compLen;
}

long long OodleLZ_Decompress(const unsigned char *compBuf, long long compBufSize, unsigned char *rawBuf,
                             long long rawLen, int fuzzSafe, int checkCrc, int verbosity, void *decBufBase,
                             long long decBufSize, void *fpCallback, void *callbackUserData, void *decoderMemory,
                             long long decoderMemorySize, int threadPhase)
{
    uLongf written = (uLongf)rawLen;
    if (uncompress(rawBuf, &written, compBuf, (uLong)compBufSize) != Z_OK) return -1;
    return (long long)written;
}
