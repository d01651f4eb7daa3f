// A small working replacement of the native EvlelorVideoExtern library: its licence side, as
// src/LicenseBridge.cs declares it, with only the entry points that a call reaches. Every licence
// entry point refuses: no offline key verifies, server communication contacts no server and answers
// a refusal, and the values handed to it are not kept. C# bool arguments and results are marshalled
// as 4-byte BOOLs (int here). Returned strings are owned here; the caller reads them and frees nothing.
#define EXPORT extern "C" __attribute__((visibility("default")))

namespace
{
	const char* const kRefusal = "refused: no licence server is contacted, no licence is granted";
}

EXPORT int CSVerifyOfflineLicenseKey(int* first, int* second, int* third, int* fourth)
{
	*first = 0;
	*second = 0;
	*third = 0;
	*fourth = 0;
	return 0;
}

EXPORT const char* CSGenerateRequestData(int requestType, const char* arg1, const char* arg2, const char* arg3, const char* arg4, const char* arg5, int flag1, int flag2, int flag3, int option)
{
	return "";
}

EXPORT const char* CSServerCommunication(int requestType, const char* arg1, const char* arg2, const char* arg3, const char* arg4, const char* arg5, int flag1, int flag2, int flag3, int option)
{
	return kRefusal;
}

EXPORT const char* CSServerCommunicationResponse(const char* value)
{
	return kRefusal;
}

EXPORT void CSSetHostName(const char* value)
{
}

EXPORT void CSSetVersion(const char* value)
{
}
