/*
 * Wraps the exports of one native library behind managed static methods. The setter methods pass
 * license keys and machine details (MAC address, host name, serial number, version, machine UUID)
 * into the native side as ANSI strings. The other wrappers turn the ANSI string pointers that the
 * native side returns into .NET strings with Marshal.PtrToStringAnsi. The two server methods also
 * catch exceptions, show the message in a message box, and return StringTable.GetString12()
 * whenever the native call throws or returns a null pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace App.Detection
{
    internal static class LicenseBridge
    {
        /// <summary>
        /// CharSet.Ansi marshals each string as a narrow, null-terminated ANSI buffer, and the bool
        /// return uses the default 4-byte Win32 BOOL marshalling.
        /// </summary>
        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSVerifyOfflineLicenseKey", CharSet = CharSet.Ansi)]
        private static extern bool VerifyOfflineLicenseKey(out int first, out int second, out int third, out int fourth);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSGenerateRequestData", CharSet = CharSet.Ansi)]
        private static extern IntPtr GenerateRequestData([In] Int32 requestType, [In] string arg1, [In] string arg2, [In] string arg3, [In] string arg4, [In] string arg5, [In] bool flag1, [In] bool flag2, [In] bool flag3, [In] Int32 option);

        /// <summary>
        /// Public and returns raw pointers plus a length, so callers must marshal the results
        /// themselves, because no wrapper in this class converts them.
        /// </summary>
        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSGetSaltValue", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetSaltValue(out IntPtr first, out IntPtr second, out int length);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSServerCommunication", CharSet = CharSet.Ansi)]
        private static extern IntPtr ServerCommunication([In] Int32 requestType, [In] string arg1, [In] string arg2, [In] string arg3, [In] string arg4, [In] string arg5, [In] bool flag1, [In] bool flag2, [In] bool flag3, [In] Int32 option);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSServerCommunicationResponse", CharSet = CharSet.Ansi)]
        private static extern IntPtr ServerCommunicationResponse([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetOnlineLicenseKey", CharSet = CharSet.Ansi)]
        private static extern void SetOnlineLicenseKey([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetOfflineLicenseKey", CharSet = CharSet.Ansi)]
        private static extern void SetOfflineLicenseKey([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetMacAddress", CharSet = CharSet.Ansi)]
        private static extern void SetMacAddress([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetHostName", CharSet = CharSet.Ansi)]
        private static extern void SetHostName([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetSerialNumber", CharSet = CharSet.Ansi)]
        private static extern void SetSerialNumber([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetVersion", CharSet = CharSet.Ansi)]
        private static extern void SetVersion([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSSetMachineUUID", CharSet = CharSet.Ansi)]
        private static extern void SetMachineUuid([In] string value);

        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSGenerateSerialKey", CharSet = CharSet.Ansi)]
        private static extern IntPtr GenerateSerialKey();

        /// <summary>
        /// This is the only import that declares Cdecl; the others use the platform default, which
        /// is StdCall on 32-bit Windows.
        /// </summary>
        [DllImport("EvlelorVideoExtern.dll", EntryPoint = "CSGetConstantStruct", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern IntPtr GetConstantStruct();

        /// <summary>
        /// The ref arguments are forwarded as out, so the native call overwrites them and whatever
        /// values the caller passed in are ignored.
        /// </summary>
        public static bool CheckOfflineLicenseKey(ref int first, ref int second, ref int third, ref int fourth)
        {
            return VerifyOfflineLicenseKey(out first, out second, out third, out fourth);
        }
        public static string BuildRequestData(int requestType, string arg1, string arg2, string arg3, string arg4, string arg5, bool flag1, bool flag2, bool flag3, int option)
        {
            // No null check here: PtrToStringAnsi returns null for IntPtr.Zero, so this method can
            // return null, unlike RequestServerCommunication.
            return Marshal.PtrToStringAnsi(GenerateRequestData(requestType, arg1, arg2, arg3, arg4, arg5, flag1, flag2, flag3, option));
        }
        public static string RequestServerCommunication(int requestType, string arg1, string arg2, string arg3, string arg4, string arg5, bool flag1, bool flag2, bool flag3, int option)
        {
            try
            {
                IntPtr ptr = ServerCommunication(requestType, arg1, arg2, arg3, arg4, arg5, flag1, flag2, flag3, option);

                // A zero pointer means the native side returned no text, and control falls through
                // to the fallback below.
                if (ptr != IntPtr.Zero)
                {
                    return Marshal.PtrToStringAnsi(ptr);
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // Reached both after an exception and on a null pointer, so callers cannot tell either
            // case from a real reply equal to this string.
            return StringTable.GetString12();
        }
        public static string ReadServerResponse(string response)
        {
            try
            {
                IntPtr ptr = ServerCommunicationResponse(response);

                if (ptr != IntPtr.Zero)
                {
                    return Marshal.PtrToStringAnsi(ptr);
                }
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            // Same fallback as RequestServerCommunication, for the same two cases.
            return StringTable.GetString12();
        }

        public static void ApplyOnlineLicenseKey(string value)
        {
            // Passed straight through with no validation; a null string reaches the native side as
            // a null pointer.
            SetOnlineLicenseKey(value);
        }
        public static void ApplyOfflineLicenseKey(string value)
        {
            SetOfflineLicenseKey(value);
        }
        public static void ApplyMacAddress(string value)
        {
            SetMacAddress(value);
        }
        public static void ApplySerialNumber(string value)
        {
            SetSerialNumber(value);
        }
        public static void ApplyVersion(string value)
        {
            SetVersion(value);
        }
        public static void ApplyHostName(string value)
        {
            SetHostName(value);
        }
        public static void ApplyMachineUuid(string value)
        {
            SetMachineUuid(value);
        }
        public static string BuildSerialKey()
        {
            // Null when the native side returns a zero pointer, because PtrToStringAnsi maps
            // IntPtr.Zero to null.
            string value = Marshal.PtrToStringAnsi(GenerateSerialKey());
            return value;
        }
    }
}
