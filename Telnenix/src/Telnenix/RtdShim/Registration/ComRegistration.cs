/*
 * Writes and removes per-user COM registration for the RTD server class, so a COM client can
 * create it by ProgID or CLSID without writing to machine-wide keys. RegisterServer maps the
 * ProgID to the CLSID, and adds an InprocServer32 key that points the runtime loader at this
 * assembly, a per-version subkey and a category marker. It then mirrors the CLSID tree under
 * Wow6432Node and adds legacy ProgID aliases. UnregisterServer deletes the same keys, and each
 * deletion tolerates a missing key or a failure. The regasm hooks take either path only when they
 * are handed the RtdServer type.
 */
using System;
using Microsoft.Win32;

namespace Telnenix.RtdShim.Registration
{
    /// <summary>
    /// Registers the named-pipe RTD COM server under HKCU
    /// (InprocServer32 + CodeBase, with a best-effort Wow6432Node mirror).
    /// </summary>
    public static class ComRegistration
    {
        /// <summary>
        /// CLSID of the RTD pipe server.
        /// </summary>
        public const string RtdServerClsid  = "{6A1D2F3E-4B5C-4D6E-8F7A-9B0C1D2E3F40}";

        /// <summary>
        /// ProgID registered for the RTD pipe server.
        /// </summary>
        public const string RtdServerProgId = "telnenixrtd";

        /// <summary>
        /// Written only as an empty subkey under the CLSID's Implemented Categories key. Its
        /// presence is the whole record, and no values go under it.
        /// </summary>
        private const string RtdCategoryGuid = "{62C8FE65-4EBB-45e7-B440-6E39B2CDBF29}";

        // ── Registration ───────────────────────────────────────────────────

        public static void RegisterServer()
        {
            // Every path and name written below comes from the assembly that holds RtdServer, so
            // the registration follows wherever that assembly was loaded from.
            var asm       = typeof(Com.RtdServer).Assembly;
            var assemblyName = asm.FullName;
            var codeBase  = new Uri(asm.CodeBase).LocalPath;
            string codeBaseUri = "file:///" + codeBase.Replace('\\', '/');
            string runtimeVersion = asm.ImageRuntimeVersion;
            string typeName = typeof(Com.RtdServer).FullName;

            Log("Registering ProgId=" + RtdServerProgId + "  CLSID=" + RtdServerClsid);
            Log("Assembly=" + assemblyName);
            Log("CodeBase=" + codeBaseUri);

            // CreateSubKey opens the key if it already exists, so a second registration run
            // overwrites the values in place instead of failing.
            using (var key = Registry.CurrentUser.CreateSubKey(
                @"SOFTWARE\Classes\" + RtdServerProgId))
            {
                key.SetValue("", "Telnenix RTD Pipe Server");
                using (var progIdKey = key.CreateSubKey(@"CLSID"))
                    progIdKey.SetValue("", RtdServerClsid);
            }

            var clsidPath = @"SOFTWARE\Classes\CLSID\" + RtdServerClsid;
            using (var clsidKey = Registry.CurrentUser.CreateSubKey(clsidPath))
            {
                clsidKey.SetValue("", "Telnenix RTD Pipe Server");

                using (var inprocServerKey = clsidKey.CreateSubKey("InprocServer32"))
                {
                    // The runtime loader mscoree.dll is the in-process server, and the Assembly,
                    // Class, CodeBase and RuntimeVersion values tell it which managed type to
                    // load. ThreadingModel Both allows creation from either apartment type.
                    inprocServerKey.SetValue("", "mscoree.dll");
                    inprocServerKey.SetValue("Assembly", assemblyName);
                    inprocServerKey.SetValue("Class", typeName);
                    inprocServerKey.SetValue("CodeBase", codeBaseUri);
                    inprocServerKey.SetValue("RuntimeVersion", runtimeVersion);
                    inprocServerKey.SetValue("ThreadingModel", "Both");

                    // The per-version subkey repeats the load values. It is skipped when the
                    // assembly has no version or the version string is empty.
                    var assemblyVersion = asm.GetName().Version?.ToString();
                    if (!string.IsNullOrEmpty(assemblyVersion))
                    {
                        using (var versionKey = inprocServerKey.CreateSubKey(assemblyVersion))
                        {
                            versionKey.SetValue("Assembly", assemblyName);
                            versionKey.SetValue("Class", typeName);
                            versionKey.SetValue("CodeBase", codeBaseUri);
                            versionKey.SetValue("RuntimeVersion", runtimeVersion);
                        }
                    }
                }

                using (var progIdKey = clsidKey.CreateSubKey(@"ProgId"))
                    progIdKey.SetValue("", RtdServerProgId);

                var categoriesKey = @"Implemented Categories\" + RtdCategoryGuid;
                // The handle returned for the category key is closed at once, since nothing is
                // written into it.
                clsidKey.CreateSubKey(categoriesKey).Close();
            }

            // Also register under Wow6432Node for 32-bit processes.
            TryCopyToWow6432(clsidPath);

            // Legacy ProgID aliases pointing at the same CLSID.
            foreach (var legacyProgId in LegacyProgIds)
            {
                // Each legacy ProgID gets the same two keys as the primary ProgID and points at
                // the same CLSID, so clients that still use an older name reach this server.
                using (var key = Registry.CurrentUser.CreateSubKey(
                    @"SOFTWARE\Classes\" + legacyProgId))
                {
                    key.SetValue("", "Telnenix RTD Pipe Server (legacy alias)");
                    using (var progIdKey = key.CreateSubKey(@"CLSID"))
                        progIdKey.SetValue("", RtdServerClsid);
                }
                Log("Registered legacy alias: " + legacyProgId);
            }

            Log("Registration complete.");
        }

        // ── Unregistration ─────────────────────────────────────────────────

        public static void UnregisterServer()
        {
            Log("Unregistering ProgId=" + RtdServerProgId + "  CLSID=" + RtdServerClsid);

            // Every delete goes through TryDeleteKey, so a missing or locked key is logged and
            // skipped. The Wow6432Node tree is removed even when the copy at registration was
            // skipped.
            TryDeleteKey(Registry.CurrentUser,
                @"SOFTWARE\Classes\" + RtdServerProgId);
            TryDeleteKey(Registry.CurrentUser,
                @"SOFTWARE\Classes\CLSID\" + RtdServerClsid);
            TryDeleteKey(Registry.CurrentUser,
                @"SOFTWARE\Classes\Wow6432Node\CLSID\" + RtdServerClsid);

            foreach (var legacyProgId in LegacyProgIds)
            {
                TryDeleteKey(Registry.CurrentUser,
                    @"SOFTWARE\Classes\" + legacyProgId);
            }

            Log("Unregistration complete.");
        }

        // ── regasm hooks ───────────────────────────────────────────────────

        /// <summary>
        /// Called by regasm.exe /codebase with the assembly's public types.
        /// Sets up HKCU registration in addition to the HKLM entries regasm creates.
        /// HKCU takes precedence for the running user and works without elevation.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void RegasmRegister(Type t)
        {
            // regasm calls this once for each public type it registers, and the type check keeps
            // registration from running for any other type.
            if (t == typeof(Com.RtdServer))
                RegisterServer();
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void RegasmUnregister(Type t)
        {
            // Mirrors RegasmRegister, so unregistration runs only for the RtdServer type.
            if (t == typeof(Com.RtdServer))
                UnregisterServer();
        }

        // ── Helpers ────────────────────────────────────────────────────────

        private static readonly string[] LegacyProgIds =
        {
            "telnenixrtd.1",
            "TelnenixRTD",
            "TelnenixRTD.1",
        };

        /// <summary>
        /// The Wow6432Node path is built by inserting Wow6432Node after the Classes prefix. Any
        /// exception, including one thrown during the copy, is logged and swallowed, so the primary
        /// registration already written stays in place.
        /// </summary>
        private static void TryCopyToWow6432(string clsidPath)
        {
            try
            {
                // Best-effort copy of the CLSID key under Wow6432Node
                // for 32-bit COM clients.
                string wowPath = clsidPath.Replace(@"SOFTWARE\Classes\",
                    @"SOFTWARE\Classes\Wow6432Node\");
                using (var src = Registry.CurrentUser.OpenSubKey(clsidPath))
                using (var dest = Registry.CurrentUser.CreateSubKey(wowPath))
                {
                    // A null source means the CLSID key could not be opened. In that case the
                    // empty destination key just created is left as it is.
                    if (src == null || dest == null) return;
                    CopyRegistryKey(src, dest);
                }
            }
            catch (Exception ex)
            {
                // Wow6432Node redirection may not work for HKCU; log and continue.
                Log("TryCopyToWow6432 skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Recursively copies every value with its original registry kind, then each subkey
        /// depth-first. Existing destination values are overwritten.
        /// </summary>
        private static void CopyRegistryKey(RegistryKey src, RegistryKey dest)
        {
            foreach (string name in src.GetValueNames())
                dest.SetValue(name, src.GetValue(name), src.GetValueKind(name));

            foreach (string subName in src.GetSubKeyNames())
            {
                using (var srcSub = src.OpenSubKey(subName))
                using (var destSub = dest.CreateSubKey(subName))
                    CopyRegistryKey(srcSub, destSub);
            }
        }

        private static void TryDeleteKey(RegistryKey root, string path)
        {
            try
            {
                // Passing false makes a missing key a no-op instead of an exception.
                root.DeleteSubKeyTree(path, false);
            }
            catch (Exception ex)
            {
                Log("DeleteKey '" + path + "' skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Output goes only to Trace and never to the RtdLog file.
        /// </summary>
        private static void Log(string message)
        {
            System.Diagnostics.Trace.WriteLine("[ComRegistration] " + message);
        }
    }
}
