/*
 * Holds one random GUID string, created once per process and returned unchanged.
 */
using System;
using Microsoft.Win32;

namespace DorriLio
{
    class AppGUIDCS
    {
        static String appGuid = Guid.NewGuid().ToString();
        
        internal static string getGuid()
        {
            return appGuid;
        }
    }
}
