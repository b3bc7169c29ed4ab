/*
 * Declares the BeamOp data model: byte-sized enums for codecs, ciphers, states, logging, layout
 * and sources, wider enums for error and result codes, and plain structs for packet headers, media
 * profiles, capabilities and geometry. There are no methods; the types relate only by composition.
 * Each audio, video and image header embeds a ManagedPacketHeader, ManagedMediaHeader groups all
 * of them, and ManagedStreamProperties_t pairs a direction with one profile per media kind. The
 * three code enums use ranges that do not overlap, so a raw number belongs to at most one of them.
 * Structs have no constructors, so default values zero every field.
 */
namespace BeamOp {
    /// <summary>
    /// Stored in one byte; eAudio_None is 0, so a zero-initialized header or profile reads as
    /// having no audio codec.
    /// </summary>
    public enum ManagedAudioCodec : byte
    {
        eAudio_None = 0,
        eAudio_PCM = 1,
        eAudio_WAV = 2,
        eAudio_AAC = 3,
        eAudio_AC3 = 4,
        eAudio_MP3 = 5
    }

    /// <summary>
    /// Per-packet audio description. general_header carries the shared sequence, time and size
    /// fields. Unlike ManagedAudioProfile_t, it records only whether the payload is encrypted, not
    /// which cipher was used.
    /// </summary>
    public struct ManagedAudioHeader
    {
        public global::BeamOp.ManagedPacketHeader general_header;

        public global::BeamOp.ManagedAudioCodec format;

        public bool isEncrypted;

        public byte bitsPerSample;

        public uint framesPerSecond;

        public byte channels;
    }

    /// <summary>
    /// Audio settings carried inside ManagedStreamProperties_t; cipher_type names the algorithm,
    /// while the matching header keeps only the isEncrypted flag.
    /// </summary>
    public struct ManagedAudioProfile_t
    {
        public global::BeamOp.ManagedAudioCodec format;

        public global::BeamOp.ManagedCipherEnum cipher_type;

        public byte channels;

        public byte bitsPerSample;

        public uint samplesPerSeconds;

        public uint framesPerChunk;
    }

    /// <summary>
    /// Shared by the audio, video and image profiles; CIPHER_NONE is 0, so a default profile
    /// selects no cipher.
    /// </summary>
    public enum ManagedCipherEnum : byte
    {
        CIPHER_NONE = 0,
        CIPHER_AES = 1,
        CIPHER_SALSA20 = 2,
        CIPHER_CHACHA20 = 3
    }

    public struct ManagedContentID
    {
        public uint cid;

        public uint sid;
    }

    /// <summary>
    /// eDeviceStateTotal is 7, the count of the states numbered 0 to 6, so it works as an array
    /// length or loop bound and is not a state itself.
    /// </summary>
    public enum ManagedDeviceState : byte
    {
        eDeviceStateOffline = 0,
        eDeviceStateDisconnecting = 1,
        eDeviceStateStandby = 2,
        eDeviceStateConnecting = 3,
        eDeviceStateConnected = 4,
        eDeviceStateProjecting = 5,
        eDeviceStatePaused = 6,
        eDeviceStateTotal = 7
    }

    /// <summary>
    /// Success is 0 and every failure is negative, with no gaps from -999 up to -974, so value &lt;
    /// 0 catches all of them. This range does not overlap ManagedSourceErrorCode or ManagedResults.
    /// </summary>
    public enum ManagedErrorCode : int
    {
        eErrorCodeSuccess = 0,
        eErrorCodeUnknown = -999,
        eErrorCodeInvalid = -998,
        eErrorCodeNotInitialized = -997,
        eErrorCodeNotImplemented = -996,
        eErrorCodeNotSupported = -995,
        eErrorCodeBusy = -994,
        eErrorCodeNoMem = -993,
        eErrorCodeTimeout = -992,
        eErrorCodeEof = -991,
        eErrorCodeCancel = -990,
        eErrorCodeTryAgain = -989,
        eErrorCodeIO = -988,
        eErrorCodeNotExist = -987,
        eErrorCodeExist = -986,
        eErrorCodeFault = -985,
        eErrorCodeAccess = -984,
        eErrorCodeInProgress = -983,
        eErrorCodeOverflow = -982,
        eErrorCodeUnderflow = -981,
        eErrorCodeNoBuffers = -980,
        eErrorCodeInterrupted = -979,
        eErrorCodeNoResources = -978,
        eErrorCodeOutOfRange = -977,
        eErrorCodeOutOfOrder = -976,
        eErrorCodeIsEmpty = -975,
        eErrorCodeIsFull = -974
    }

    public enum ManagedImageCodec : byte
    {
        eImage_None = 0,
        eImage_RGBA = 1,
        eImage_BGRA = 2,
        eImage_BMP = 3,
        eImage_JPEG = 4,
        eImage_PNG = 5,
        eImage_MONO = 6
    }

    /// <summary>
    /// Has no isIFrame flag, unlike ManagedVideoHeader; width and height are ushort, so each is
    /// capped at 65535.
    /// </summary>
    public struct ManagedImageHeader
    {
        public global::BeamOp.ManagedPacketHeader general_header;

        public global::BeamOp.ManagedImageCodec format;

        public bool isEncrypted;

        public ushort width;

        public ushort height;
    }

    public struct ManagedImageProfile_t
    {
        public global::BeamOp.ManagedImageCodec format;

        public global::BeamOp.ManagedCipherEnum cipher_type;

        public ushort width;

        public ushort height;

        public float fps;
    }

    /// <summary>
    /// eLevelOff is 0, the named levels run from 1 to 8, and eLevelTotal at 9 counts the members
    /// before it.
    /// </summary>
    public enum ManagedLoggerLevel : byte
    {
        eLevelOff = 0,
        eLevelEmergency = 1,
        eLevelAlert = 2,
        eLevelCritical = 3,
        eLevelError = 4,
        eLevelWarning = 5,
        eLevelNotice = 6,
        eLevelInfo = 7,
        eLevelDebug = 8,
        eLevelTotal = 9
    }

    /// <summary>
    /// eOPTotal is 45, the count of operations numbered 0 to 44, and the byte base leaves room up
    /// to 255.
    /// </summary>
    public enum ManagedLoggerOp : byte
    {
        eOPNop = 0,
        eOPBookmark = 1,
        eOPUnbookmark = 2,
        eOPConnect = 3,
        eOPPinCode = 4,
        eOPDisconnect = 5,
        eOPPlay = 6,
        eOPStop = 7,
        eOPPause = 8,
        eOPResume = 9,
        eOPMute = 10,
        eOPUnmute = 11,
        eOPFullScreen = 12,
        eOPAutoLayout = 13,
        eOPRemoteView = 14,
        eOPRemoteViewSnapshot = 15,
        eOPRemoteViewCopy = 16,
        eOPContentSharing = 17,
        eOPContentSharingTabScreen = 18,
        eOPContentSharingTabWindow = 19,
        eOPContentSharingSelect = 20,
        eOPContentSharingClick = 21,
        eOPContentSharingDoubleClick = 22,
        eOPModerator = 23,
        eOPModeratorMute = 24,
        eOPModeratorMuteAll = 25,
        eOPModeratorUnmute = 26,
        eOPModeratorPlay = 27,
        eOPModeratorStop = 28,
        eOPModeratorStopAll = 29,
        eOPModeratorPause = 30,
        eOPModeratorPauseAll = 31,
        eOPModeratorResume = 32,
        eOPModeratorLock = 33,
        eOPModeratorUnlock = 34,
        eOPModeratorEnableRemoteView = 35,
        eOPModeratorDisableRemoteView = 36,
        eOPKickOut = 37,
        eOPKickOutAll = 38,
        eOPSearch = 39,
        eOPSearchEnter = 40,
        eOPSearchCancel = 41,
        eOPQuickLink = 42,
        eOPControlPanelHide = 43,
        eOPControlPanelExpand = 44,
        eOPTotal = 45
    }

    /// <summary>
    /// eTypeTotal is 7, the count of the types numbered 0 to 6.
    /// </summary>
    public enum ManagedLoggerType : byte
    {
        eTypeNormal = 0,
        eTypeOP = 1,
        eTypeAPI = 2,
        eTypeCallback = 3,
        eTypeState = 4,
        eTypeError = 5,
        eTypeWarning = 6,
        eTypeTotal = 7
    }

    /// <summary>
    /// Holds four ManagedPacketHeader values: common_header plus the general_header inside each
    /// media header. The struct has no code tying them together, so whoever fills it decides which
    /// ones are set.
    /// </summary>
    public struct ManagedMediaHeader
    {
        public global::BeamOp.ManagedPacketHeader common_header;

        public global::BeamOp.ManagedVideoHeader video_header;

        public global::BeamOp.ManagedAudioHeader audio_header;

        public global::BeamOp.ManagedImageHeader image_header;
    }

    /// <summary>
    /// video, audio and image are typed System.ValueType, so any struct can be assigned to them.
    /// The value is boxed and defaults to null, and reading it back needs a cast or a pattern match
    /// to the concrete struct type.
    /// </summary>
    public struct ManagedMediaPacket
    {
        public global::BeamOp.ManagedPacketHeader header;

        public System.ValueType video;

        public System.ValueType audio;

        public System.ValueType image;
    }

    /// <summary>
    /// No member is 0, so default(ManagedOperations) names none of the four operations.
    /// </summary>
    public enum ManagedOperations : byte
    {
        eStart = 1,
        eStop = 2,
        ePause = 3,
        eResume = 4
    }

    public struct ManagedPacketHeader
    {
        public uint prefix;

        public ulong sn;

        public ulong timestamp_us;

        public uint header_size;

        public uint payload_size;
    }

    public struct ManagedPinCodeConfig
    {
        public global::BeamOp.ManagedPinCodeType pinCodeType;

        public int pinCodeLen;

        public ulong nonce;

        public ulong timestamp;
    }

    public enum ManagedPinCodeType : byte
    {
        ePinCodeTypeUnknown = 0,
        ePinCodeTypeNone = 1,
        ePinCodeTypeNumeric = 2,
        ePinCodeTypeAlphabet = 3,
        ePinCodeTypeNumericAndAlphabet = 4,
        ePinCodeTypeTotal = 5
    }

    /// <summary>
    /// Matches ManagedStreamLayoutPosition name for name and number for number, so a cast from one
    /// to the other maps each member onto the member of the same name.
    /// </summary>
    public enum ManagedPresentationPositon : byte
    {
        eStreamLayoutPositionUnknown = 0,
        eStreamLayoutPositionAuto = 1,
        eStreamLayoutPositionFullScreen = 2,
        eStreamLayoutPosition1 = 3,
        eStreamLayoutPosition2 = 4,
        eStreamLayoutPosition3 = 5,
        eStreamLayoutPosition4 = 6,
        eStreamLayoutPositionHide = 7,
        eStreamLayoutPositionTotal = 8
    }

    /// <summary>
    /// Backed by a 16-bit short; eeReasonTotal is 3, the count of the reasons before it.
    /// </summary>
    public enum ManagedReasons : short
    {
        eReasonByeBye = 0,
        eReasonKickOut = 1,
        eReasonReachMaximumConnections = 2,
        eeReasonTotal = 3
    }

    public struct ManagedResolution
    {
        public ushort width;

        public ushort height;
    }

    /// <summary>
    /// Backed by long. Failures run from -4999 to -4984, with -4899 and -4898 set apart from them.
    /// </summary>
    public enum ManagedResults : long
    {
        eResult_OK = 0,
        eResult_Failed = -4999,
        eResult_NotReachable = -4998,
        eResult_FailureInAuthentication = -4997,
        eResult_WrongLoginCode = -4996,
        eResult_ConnectFailed = -4995,
        eResult_RejectedByExceedMaxCount = -4994,
        eResult_Rejected = -4993,
        eResult_WrongAuthroizedCode = -4992,
        eResult_UnknownModuleType_t = -4991,
        eResult_StreamNotExist = -4990,
        eResult_HIDCommanderNotExist = -4989,
        eResult_ModeratorNotExist = -4988,
        eResult_ClientNotExist = -4987,
        eResult_SessionNotExist = -4986,
        eResult_OperationIgnored = -4985,
        eResult_Cancelled = -4984,
        eResult_ClientProtocolInvalid = -4899,
        eResult_ServerProtocolInvalid = -4898,
        /// <summary>
        /// These last three values are positive and fit in a uint but not an int, so result &lt; 0
        /// does not catch them, and an unchecked cast to int yields different, negative numbers.
        /// </summary>
        eResult_None = 4294904198L,
        eResult_NotImplemented = 4294904199L,
        eResult_NotSupported = 4294904200L
    }

    /// <summary>
    /// width and height are uint here, wider than the ushort used in ManagedResolution and in the
    /// profiles.
    /// </summary>
    public struct ManagedServerCapabilities
    {
        public ulong features;

        public uint flags;

        public uint version;

        public uint width;

        public uint height;

        public ulong nonce;

        public ulong timestamp;
    }

    /// <summary>
    /// The ulong base matches ManagedServerCapabilities.features, so (features &amp;
    /// (ulong)SERVER_CAPABILITIES_FEATURES_REMOTE_VIEW) != 0 can test the lowest bit without a
    /// conversion.
    /// </summary>
    public enum ManagedServerCapabilitiesFeatures : ulong
    {
        SERVER_CAPABILITIES_FEATURES_REMOTE_VIEW = 1
    }

    /// <summary>
    /// Twenty failure codes run with no gaps from -1099 to -1080, below the ManagedErrorCode range;
    /// only iErrorCodeSuccess is 0.
    /// </summary>
    public enum ManagedSourceErrorCode : int
    {
        iErrorCodeSuccess = 0,
        iErrorCodeUnknown = -1099,
        iErrorCodeFault = -1098,
        iErrorCodeVideoCaptureNotInitialized = -1097,
        iErrorCodeAudioCaptureNotInitialized = -1096,
        iErrorCodeVideoEncoderNotInitialized = -1095,
        iErrorCodeVideoProcessorNotInitialized = -1094,
        iErrorCodeContentSharingNotInitialized = -1093,
        iErrorCodeSourceIsNotExisted = -1092,
        iErrorCodeSourceIsExisted = -1091,
        iErrorCodeNotImplemented = -1090,
        iErrorCodeNotSupported = -1089,
        iErrorCodeInvalidWindow = -1088,
        iErrorCodeInvalidResolution = -1087,
        iErrorCodeBusy = -1086,
        iErrorCodeInProgress = -1085,
        iErrorCodeNoMem = -1084,
        iErrorCodeTimeout = -1083,
        iErrorCodeInterrupted = -1082,
        iErrorCodeOutOfRange = -1081,
        iErrorCodeInvalidValue = -1080
    }

    /// <summary>
    /// Starts at 1, like ManagedOperations, so a zero value is not one of the states.
    /// </summary>
    public enum ManagedState : byte
    {
        eInited = 1,
        eRunning = 2,
        ePaused = 3,
        eStopped = 4,
        eUninited = 5
    }

    public enum ManagedStreamDirection : byte
    {
        eDirection_Unknown = 0,
        eDirection_In = 1,
        eDirection_Out = 2,
        eDirection_Total = 3
    }

    /// <summary>
    /// Same names and numbers as ManagedPresentationPositon; eStreamLayoutPositionTotal is 8, the
    /// count of the positions numbered 0 to 7.
    /// </summary>
    public enum ManagedStreamLayoutPosition : byte
    {
        eStreamLayoutPositionUnknown = 0,
        eStreamLayoutPositionAuto = 1,
        eStreamLayoutPositionFullScreen = 2,
        eStreamLayoutPosition1 = 3,
        eStreamLayoutPosition2 = 4,
        eStreamLayoutPosition3 = 5,
        eStreamLayoutPosition4 = 6,
        eStreamLayoutPositionHide = 7,
        eStreamLayoutPositionTotal = 8
    }

    /// <summary>
    /// Fields are signed int, so x and y can be negative and the sizes can go beyond the ushort
    /// range of ManagedResolution.
    /// </summary>
    public struct ManagedStreamLayoutRect
    {
        public int x;

        public int y;

        public int width;

        public int height;
    }

    /// <summary>
    /// Bundles one profile for each media kind with a direction; eDirection_Unknown is 0, so a
    /// default instance has an unknown direction.
    /// </summary>
    public struct ManagedStreamProperties_t
    {
        public global::BeamOp.ManagedStreamDirection direction;

        public global::BeamOp.ManagedVideoProfile_t video_profile;

        public global::BeamOp.ManagedAudioProfile_t audio_profile;

        public global::BeamOp.ManagedImageProfile_t image_profile;

        public bool isScreenStream;
    }

    /// <summary>
    /// Not_Create is 0, so a zero or default value means no source has been created.
    /// </summary>
    public enum ManagedStreamSourceType : byte
    {
        Not_Create = 0,
        Screen_Sharing = 1,
        Window_Sharing = 2,
        RemoteView = 3
    }

    public enum ManagedVideoCodec : byte
    {
        eVideo_None = 0,
        eVideo_H264 = 1,
        eVideo_VP8 = 2,
        eVideo_VP9 = 3,
        eVideo_MJPEG = 4,
        eVideo_IMAGE = 5
    }

    /// <summary>
    /// Same fields as ManagedImageHeader plus isIFrame; format uses ManagedVideoCodec, not
    /// ManagedImageCodec.
    /// </summary>
    public struct ManagedVideoHeader
    {
        public global::BeamOp.ManagedPacketHeader general_header;

        public global::BeamOp.ManagedVideoCodec format;

        public bool isEncrypted;

        public ushort width;

        public ushort height;

        public bool isIFrame;
    }

    /// <summary>
    /// Same shape as ManagedImageProfile_t apart from the codec enum; fps is a float, so a
    /// fractional rate such as 29.97 fits.
    /// </summary>
    public struct ManagedVideoProfile_t
    {
        public global::BeamOp.ManagedVideoCodec format;

        public global::BeamOp.ManagedCipherEnum cipher_type;

        public ushort width;

        public ushort height;

        public float fps;
    }

    /// <summary>
    /// eUnexpectedError is 0, so a zero or default value reads as an unexpected error rather than
    /// success, and success is eAllOK at 1.
    /// </summary>
    public enum ManagedWindowCaptureResult : byte
    {
        eUnexpectedError = 0,
        eAllOK = 1,
        eExpectedError = 2,
        eNotWindow = 3,
        eInvisible = 4,
        eAppIconic = 5,
        eAppHung = 6,
        eBackgroundApp = 7
    }

}
