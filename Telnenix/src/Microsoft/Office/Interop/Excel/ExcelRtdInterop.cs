using System;
using System.Runtime.InteropServices;

// ===========================================================================
// Microsoft Excel RTD interop surface.
// ===========================================================================
namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The GUID and DispIds must match Excel's own RTD interface or Excel cannot bind to the
    /// server.
    /// </summary>
    [ComImport]
    [Guid("EC0E6191-DB51-11D3-8F3E-00C04F3651B8")]
    public interface IRtdServer
    {
        /// <summary>Called once when Excel creates the RTD server instance.</summary>
        [return: MarshalAs(UnmanagedType.I4)]
        [DispId(10)]
        int ServerStart([In, MarshalAs(UnmanagedType.Interface)] IRTDUpdateEvent CallbackObject);

        /// <summary>
        /// Called when a cell subscribes to a new topic.
        /// strings[0] = class/source identifier, strings[1] = symbol, strings[2+] = extra.
        /// Return the initial cell value (or "..." while waiting for data).
        /// </summary>
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(11)]
        object ConnectData(
            [In] int TopicID,
            [In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array Strings,
            [In, Out] ref bool GetNewValues);

        /// <summary>
        /// Called when Excel polls for buffered updates.
        /// Returns a [2, N] array: row 0 = TopicIDs, row 1 = new values.
        /// </summary>
        [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
        [DispId(12)]
        Array RefreshData([In, Out] ref int TopicCount);

        /// <summary>Called when a cell no longer uses this topic.</summary>
        [DispId(13)]
        void DisconnectData([In] int TopicID);

        /// <summary>
        /// Heartbeat; return 1 to stay alive, 0 to ask Excel to terminate the server.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I4)]
        [DispId(14)]
        int Heartbeat();

        /// <summary>Called when Excel is shutting down the RTD server.</summary>
        [DispId(15)]
        void ServerTerminate();
    }

    /// <summary>
    /// Excel's callback; RtdServer calls UpdateNotify on the PipeClient thread or a timer thread.
    /// </summary>
    [ComImport]
    [Guid("A43788C1-D91B-11D3-8F39-00C04F3651B8")]
    public interface IRTDUpdateEvent
    {
        /// <summary>Tell Excel there are new values available; it will call RefreshData.</summary>
        [DispId(10)]
        void UpdateNotify();
    }
}
