// A small working replacement of the native EvlelorVideoExtern library: its licence side, as
// src/LicenseBridge.cs declares it. It always refuses: no offline key verifies, server
// communication contacts no server and answers a refusal, no key or serial is ever made, and the
// values handed to it are not kept. C# bool arguments and results are marshalled as 4-byte BOOLs
// (int here). Returned strings are owned here; the caller reads them and frees nothing.
#define EXPORT extern "C" __attribute__((visibility("default")))

namespace
{
	const char* const kRefusal = "refused: no licence server is contacted, no licence is granted";
	// GetConstantStruct's block: zeros, whatever structure the caller reads from it.
	const long long kConstants[64] = {};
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

EXPORT const char* CSGetSaltValue(const char** first, const char** second, int* length)
{
	*first = "";
	*second = "";
	*length = 0;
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

EXPORT void CSSetOnlineLicenseKey(const char* value)
{
}

EXPORT void CSSetOfflineLicenseKey(const char* value)
{
}

EXPORT void CSSetMacAddress(const char* value)
{
}

EXPORT void CSSetHostName(const char* value)
{
}

EXPORT void CSSetSerialNumber(const char* value)
{
}

EXPORT void CSSetVersion(const char* value)
{
}

EXPORT void CSSetMachineUUID(const char* value)
{
}

EXPORT const char* CSGenerateSerialKey()
{
	return "";
}

EXPORT const void* CSGetConstantStruct()
{
	return kConstants;
}
