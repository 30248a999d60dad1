/*
 * Declares the managed views of a remote desktop client's COM types that the program uses: a
 * disconnect-reason enumeration, an advanced-settings interface exposing a few connection
 * properties, the event dispinterface with its .NET event form, and one delegate per event.
 * TypeIdentifier lets the runtime treat each type as equivalent to any same-GUID or
 * same-identifier type from another assembly. Slots that are not listed are held by _VtblGap
 * placeholders, so every declared call still reaches its own native entry.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MSTSCLib
{
    /// <summary>
    /// Unassigned members count up from the one before them. NoInfo is 0, APIInitiatedLogoff is 2
    /// and LogoffByUser is 12. Reboot follows Shutdown as 26, and the license codes run from 256 to
    /// 267.
    /// </summary>
    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.ExtendedDisconnectReasonCode")]
    public enum ExtendedDisconnectReasonCode
    {
        exDiscReasonNoInfo,
        exDiscReasonAPIInitiatedDisconnect = 1,
        exDiscReasonAPIInitiatedLogoff,
        exDiscReasonServerIdleTimeout,
        exDiscReasonServerLogonTimeout,
        exDiscReasonReplacedByOtherConnection,
        exDiscReasonOutOfMemory,
        exDiscReasonServerDeniedConnection,
        exDiscReasonServerDeniedConnectionFips,
        exDiscReasonServerInsufficientPrivileges,
        exDiscReasonServerFreshCredsRequired,
        exDiscReasonRpcInitiatedDisconnectByUser,
        exDiscReasonLogoffByUser,
        exDiscReasonShutdown = 25,
        exDiscReasonReboot,
        exDiscReasonSessionLockedDueToAAD = 28,
        exDiscReasonLicenseInternal = 256,
        exDiscReasonLicenseNoLicenseServer,
        exDiscReasonLicenseNoLicense,
        exDiscReasonLicenseErrClientMsg,
        exDiscReasonLicenseHwidDoesntMatchLicense,
        exDiscReasonLicenseErrClientLicense,
        exDiscReasonLicenseCantFinishProtocol,
        exDiscReasonLicenseClientEndedProtocol,
        exDiscReasonLicenseErrClientEncryption,
        exDiscReasonLicenseCantUpgradeLicense,
        exDiscReasonLicenseNoRemoteConnections,
        exDiscReasonLicenseCreatingLicStoreAccDenied,
        exDiscReasonRdpEncInvalidCredentials = 768,
        /// <summary>
        /// These two members bound a range of codes rather than naming reasons. A value between
        /// 4096 and 32767 has no name of its own, so casting it gives an unnamed enum value.
        /// </summary>
        exDiscReasonProtocolRangeStart = 4096,
        exDiscReasonProtocolRangeEnd = 32767
    }

    /// <summary>
    /// Declares no members. It is matched by its GUID and serves as the declared base of
    /// IMsRdpClientAdvancedSettings7.
    /// </summary>
    [ComImport]
    [Guid("222C4B5D-45D9-4DF0-A7C6-60CF9089D285")]
    [TypeIdentifier]
    public interface IMsRdpClientAdvancedSettings6
    {
    }

    /// <summary>
    /// This interface is matched to the real COM interface by its GUID and declares only the
    /// members used. The gap methods keep each declared member at its true vtable slot, and each
    /// property declares set before get because the control puts put_ before get_ in its vtable.
    /// </summary>
    [ComImport]
    [Guid("26036036-4010-4578-8091-0DB9A1EDF9C3")]
    [TypeIdentifier]
    public interface IMsRdpClientAdvancedSettings7 : IMsRdpClientAdvancedSettings6
    {
        /// <summary>
        /// The runtime reads the number after the last underscore as a count of slots to skip.
        /// Skipping ten puts ContainerHandledFullScreen's put_ and get_ in the 11th and 12th
        /// declared slots. The next gap of 16 then places RDPPort at the 29th and 30th.
        /// </summary>
        [SpecialName]
        void _VtblGap1_10();

        /// <summary>
        /// The accessors have no managed body and are dispatched through COM. The DispId gives the
        /// dispatch ID used for late-bound calls to the same property.
        /// </summary>
        [DispId(173)]
        int ContainerHandledFullScreen { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(173)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(173)] get; }

        [SpecialName]
        void _VtblGap2_16();

        [DispId(108)]
        int RDPPort { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(108)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(108)] get; }

        [SpecialName]
        void _VtblGap3_51();

        [DispId(165)]
        int singleConnectionTimeout { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(165)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(165)] get; }

        [SpecialName]
        void _VtblGap4_14();

        [DispId(184)]
        bool SmartSizing { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(184)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(184)] get; }

        [SpecialName]
        void _VtblGap5_6();

        /// <summary>
        /// Only put_ is declared, so this property takes one slot and the following gap starts
        /// right after it. Reading it from C# does not compile.
        /// </summary>
        [DispId(186)]
        string ClearTextPassword { [DispId(186)] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [param: In] [param: MarshalAs(UnmanagedType.BStr)] set; }

        [SpecialName]
        void _VtblGap6_4();

        [DispId(189)]
        bool GrabFocusOnConnect { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(189)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(189)] get; }

        [SpecialName]
        void _VtblGap7_14();

        [DispId(200)]
        int PerformanceFlags { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(200)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(200)] get; }

        [SpecialName]
        void _VtblGap8_12();

        [DispId(212)]
        uint AuthenticationLevel { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(212)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(212)] get; }

        [SpecialName]
        void _VtblGap9_24();

        [DispId(17)]
        bool EnableCredSspSupport { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(17)] [param: In] set; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] [DispId(17)] get; }
    }

    /// <summary>
    /// As an IDispatch interface, the control invokes these callbacks by dispatch ID. Each method
    /// therefore has to carry the DispId of the event it handles.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
    [TypeIdentifier]
    public interface IMsTscAxEvents
    {
        /// <summary>
        /// Each skipped slot here is one event method. One slot covers dispatch ID 1, three cover
        /// IDs 5 to 7 before OnRequestGoFullScreen at 8, and eleven cover 12 to 21 before
        /// OnLogonError at 22.
        /// </summary>
        [SpecialName]
        void _VtblGap1_1();

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [PreserveSig]
        void OnConnected();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(3)]
        [PreserveSig]
        void OnLoginComplete();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(4)]
        [PreserveSig]
        void OnDisconnected([In] int discReason);

        [SpecialName]
        void _VtblGap2_3();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(8)]
        [PreserveSig]
        void OnRequestGoFullScreen();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(9)]
        [PreserveSig]
        void OnRequestLeaveFullScreen();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(10)]
        [PreserveSig]
        void OnFatalError([In] int errorCode);

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [DispId(11)]
        [PreserveSig]
        void OnWarning([In] int warningCode);

        [SpecialName]
        void _VtblGap3_11();

        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [PreserveSig]
        [DispId(22)]
        void OnLogonError([In] int lError);
    }

    /// <summary>
    /// The attribute ties these .NET events to the source interface IMsTscAxEvents, so adding a
    /// handler subscribes to the matching callback.
    /// </summary>
    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_Event")]
    [ComEventInterface(typeof(IMsTscAxEvents), typeof(IMsTscAxEvents))]
    [ComImport]
    [Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
    public interface IMsTscAxEvents_Event
    {
        /// <summary>
        /// Each event occupies two slots, add and remove, so every gap is twice the one in
        /// IMsTscAxEvents. The counts are 2 for 1, 6 for 3 and 22 for 11.
        /// </summary>
        [SpecialName]
        void _VtblGap1_2();

        event IMsTscAxEvents_OnConnectedEventHandler OnConnected;

        event IMsTscAxEvents_OnLoginCompleteEventHandler OnLoginComplete;

        event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;

        [SpecialName]
        void _VtblGap2_6();

        event IMsTscAxEvents_OnRequestGoFullScreenEventHandler OnRequestGoFullScreen;

        event IMsTscAxEvents_OnRequestLeaveFullScreenEventHandler OnRequestLeaveFullScreen;

        event IMsTscAxEvents_OnFatalErrorEventHandler OnFatalError;

        event IMsTscAxEvents_OnWarningEventHandler OnWarning;

        [SpecialName]
        void _VtblGap3_22();

        event IMsTscAxEvents_OnLogonErrorEventHandler OnLogonError;
    }

    /// <summary>
    /// Each delegate has the same parameter list as its callback in IMsTscAxEvents. The int-taking
    /// ones receive the code the control reports.
    /// </summary>
    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnConnectedEventHandler")]
    public delegate void IMsTscAxEvents_OnConnectedEventHandler();

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnDisconnectedEventHandler")]
    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler([In] int discReason);

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnFatalErrorEventHandler")]
    public delegate void IMsTscAxEvents_OnFatalErrorEventHandler([In] int errorCode);

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnLoginCompleteEventHandler")]
    public delegate void IMsTscAxEvents_OnLoginCompleteEventHandler();

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnLogonErrorEventHandler")]
    public delegate void IMsTscAxEvents_OnLogonErrorEventHandler([In] int lError);

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnRequestGoFullScreenEventHandler")]
    public delegate void IMsTscAxEvents_OnRequestGoFullScreenEventHandler();

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnRequestLeaveFullScreenEventHandler")]
    public delegate void IMsTscAxEvents_OnRequestLeaveFullScreenEventHandler();

    [TypeIdentifier("8C11EFA1-92C3-11D1-BC1E-00C04FA31489", "MSTSCLib.IMsTscAxEvents_OnWarningEventHandler")]
    public delegate void IMsTscAxEvents_OnWarningEventHandler([In] int warningCode);
}
