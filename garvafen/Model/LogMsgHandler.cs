/*
 * The app's names for the BeamOp logger's levels and operations, and for the source engine's
 * error codes; the values are those of BeamOp's ManagedLoggerLevel, ManagedLoggerOp and
 * ManagedSourceErrorCode.
 */
using BeamOp;

namespace garvafen.Model
{
    /// <summary>
    /// Int constants rather than enum members, so they pass straight to ManagedLog and
    /// ManagedLogOp, which take the level and the operation as an int.
    /// </summary>
    public static class LogMsgHandler
    {
        public const int Error = (int)ManagedLoggerLevel.eLevelError;
        /// <summary>
        /// Commands are logged at BeamOp's info level, the same number as Channel.INFO.
        /// </summary>
        public const int Command = (int)ManagedLoggerLevel.eLevelInfo;

        public const int OP_DEVICE_BOOKMARK = (int)ManagedLoggerOp.eOPBookmark;
        public const int OP_DEVICE_UNBOOKMARK = (int)ManagedLoggerOp.eOPUnbookmark;
        public const int OP_STREAM_CONNECT = (int)ManagedLoggerOp.eOPConnect;
        /// <summary>
        /// A login with the receiver's code is logged as BeamOp's pin-code operation.
        /// </summary>
        public const int OP_STREAM_LOGIN = (int)ManagedLoggerOp.eOPPinCode;
        public const int OP_STREAM_DISCONNECT = (int)ManagedLoggerOp.eOPDisconnect;
        public const int OP_STREAM_PLAY = (int)ManagedLoggerOp.eOPPlay;
        public const int OP_STREAM_STOP = (int)ManagedLoggerOp.eOPStop;
        public const int OP_STREAM_PAUSE = (int)ManagedLoggerOp.eOPPause;
        public const int OP_STREAM_RESUME = (int)ManagedLoggerOp.eOPResume;
        public const int OP_STREAM_MUTE = (int)ManagedLoggerOp.eOPMute;
        public const int OP_STREAM_UNMUTE = (int)ManagedLoggerOp.eOPUnmute;
        public const int OP_STREAM_FULLSCREEN = (int)ManagedLoggerOp.eOPFullScreen;
        public const int OP_STREAM_AUTO_LAYOUT = (int)ManagedLoggerOp.eOPAutoLayout;
        public const int OP_REMOTE_VIEW = (int)ManagedLoggerOp.eOPRemoteView;
        /// <summary>
        /// Showing the share window counts as BeamOp's content-sharing operation; LOG_OP holds that
        /// operation's selection and tabs.
        /// </summary>
        public const int OP_SHARE_WINDOW_SHOW = (int)ManagedLoggerOp.eOPContentSharing;
    }

    /// <summary>
    /// Channel names three of BeamOp's levels; LogLevel, MY_LOG_LEVEL and ULogSeverity each name
    /// only the error level, so any of them cast to int equals Error.
    /// </summary>
    public enum Channel
    {
        VERBOSE = (int)ManagedLoggerLevel.eLevelDebug,
        INFO = (int)ManagedLoggerLevel.eLevelInfo,
        ERROR = (int)ManagedLoggerLevel.eLevelError
    }

    public enum LogLevel
    {
        Error = (int)ManagedLoggerLevel.eLevelError
    }

    public enum MY_LOG_LEVEL
    {
        ERROR = (int)ManagedLoggerLevel.eLevelError
    }

    public enum ULogSeverity
    {
        LOG_ERROR = (int)ManagedLoggerLevel.eLevelError
    }

    public enum LOG_OP
    {
        SELECT = (int)ManagedLoggerOp.eOPContentSharingSelect,
        TAB_SYSTEM = (int)ManagedLoggerOp.eOPContentSharingTabScreen,
        TAB_APP_WIN = (int)ManagedLoggerOp.eOPContentSharingTabWindow
    }

    /// <summary>
    /// Source engine errors, as positive numbers: ManagedOpenSource returns them negated.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Each member negates BeamOp's code, so turning a member back into a
        /// ManagedSourceErrorCode needs the sign flipped again.
        /// </summary>
        eErrAudioNoInput = -(int)ManagedSourceErrorCode.iErrorCodeAudioCaptureNotInitialized,
        eErrVideoInitFailed = -(int)ManagedSourceErrorCode.iErrorCodeVideoCaptureNotInitialized
    }
}
