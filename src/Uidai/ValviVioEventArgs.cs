using System;

namespace QuasaVo.Uidai
{
    /// <summary>
    /// Immutable: type and message are set only by the constructor. Message may be null if a null
    /// is passed.
    /// </summary>
    public class ValviVioEventEventArgs : EventArgs
    {
        #region properties

        private string message = null;
        private ValviVioEventType type = ValviVioEventType.Unknown;

        /// <summary>
        /// Gets the message. This property is read-only.
        /// </summary>
        /// <value>The message.</value>
        public string EventDetails
        {
            get
            {
                return message;
            }
        }

        /// <summary>
        /// Gets the event type. This property is read-only.
        /// </summary>
        /// <value>The event type.</value>
        public ValviVioEventType EventType
        {
            get
            {
                return type;
            }
        }

        #endregion

        /// <summary> 
        /// Constructor for a new instance of the ValviVioEventEventArgs class.
        /// </summary>
        /// <param name="type">The event type.</param>
        /// <param name="message">The message.</param>
        public ValviVioEventEventArgs(ValviVioEventType type, string message)
        {
            this.type = type;
            this.message = message;
        }
    }

    /// <summary>
    /// Result of a face capture. Both arguments are optional, so an instance built without them has
    /// a null Image and a Quality of 0.
    /// </summary>
    public class ValviVioCaptureFaceEventArgs : EventArgs
    {
        #region fields

        private Byte[] image = null;
        private int quality = 0;

        #endregion

        #region properties

        /// <summary>
        /// Gets the image. This property is read-only.
        /// </summary>
        /// <value>The image.</value>
        public Byte[] Image
        {
            get
            {
                // Returns the array held by the event itself. A handler that edits its bytes
                // changes them for every later handler.
                return image;
            }
        }

        /// <summary>
        /// Gets the quality. This property is read-only.
        /// </summary>
        /// <value>The quality.</value>
        public int Quality
        {
            get
            {
                return quality;
            }
        }

        /// <summary>
        /// Gets or sets the face capture response a handler hands back to the native library.
        /// </summary>
        public ValviVioCaptureFaceResponse Response { get; set; }

        #endregion

        /// <summary> 
        /// Constructor for a new instance of the ValviVioCaptureFaceEventArgs class.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="quality">The quality.</param>
        public ValviVioCaptureFaceEventArgs(byte[] image = null, int quality = 0)
        {
            this.image = image;
            this.quality = quality;
        }
    }

    /// <summary>
    /// A preview frame. Image is null when the object is constructed with no argument.
    /// </summary>
    public class ValviVioPreviewEventArgs : EventArgs
    {
        #region fields

        private Byte[] image = null;

        #endregion

        #region properties

        /// <summary>
        /// Gets the image. This property is read-only.
        /// </summary>
        /// <value>The image.</value>
        public Byte[] Image
        {
            get
            {
                return image;
            }
        }
        #endregion

        /// <summary> 
        /// Constructor for a new instance of the ValviVioPreviewEventArgs class.
        /// </summary>
        /// <param name="image">The image.</param>
        public ValviVioPreviewEventArgs(byte[] image = null)
        {
            this.image = image;
        }

        public ValviVioPreviewEventArgs(String status, UInt32 width, UInt32 height, byte[] image) : this(image)
        {
            Status = status;
            Width = width;
            Height = height;
        }

        public String Status { get; }
        public UInt32 Width { get; }
        public UInt32 Height { get; }
    }

    /// <summary>
    /// One class serves both directions of a network exchange. The constructor used fixes
    /// Direction, and only that direction's body is filled.
    /// </summary>
    public class ValviVioSendReceiveEventArgs : EventArgs
    {
        #region enums

        /// <summary>
        /// Specifies the identifiers that indicate the direction of a data packet.
        /// </summary>
        public enum DirectionType
        {
            /// <summary>
            /// A direction unknown.
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// A incoming data packet.
            /// </summary>
            Incoming = 1,

            /// <summary>
            /// A outgoing data packet.
            /// </summary>
            Outgoing = 2
        }

        #endregion

        #region fields

        /// <summary>
        /// Unknown is only the field default. Both constructors overwrite it, so a constructed
        /// instance never reports Unknown.
        /// </summary>
        private DirectionType direction = DirectionType.Unknown;

        private ValviVioSendPacketProtocol protocol;
        private ValviVioSendPacketMethod method;
        private String host;
        private String path;
        private String action;

        private String requestBody = null;
        private String responseBody = null;
        private Boolean isTimeout = false;

        #endregion

        #region properties

        /// <summary>
        /// Gets the direction. This property is read-only.
        /// </summary>
        /// <value>The direction.</value>
        public DirectionType Direction
        {
            get
            {
                return direction;
            }
        }

        /// <summary>
        /// Gets the protocol. This property is read-only.
        /// </summary>
        /// <value>The protocol.</value>
        public ValviVioSendPacketProtocol Protocol
        {
            get
            {
                return protocol;
            }
        }

        /// <summary>
        /// Gets the method. This property is read-only.
        /// </summary>
        /// <value>The method.</value>
        public ValviVioSendPacketMethod Method
        {
            get
            {
                return method;
            }
        }

        /// <summary>
        /// Gets the host. This property is read-only.
        /// </summary>
        /// <value>The host.</value>
        public String Host
        {
            get
            {
                return host;
            }
        }

        /// <summary>
        /// Gets the path. This property is read-only.
        /// </summary>
        /// <value>The path.</value>
        public String Path
        {
            get
            {
                return path;
            }
        }

        /// <summary>
        /// Gets the action. This property is read-only.
        /// </summary>
        /// <value>The action.</value>
        public String Action
        {
            get
            {
                return action;
            }
        }

        /// <summary>
        /// Gets the request body. This property is read-only.
        /// </summary>
        /// <value>The request body.</value>
        public String RequestBody
        {
            get
            {
                return requestBody;
            }
        }

        /// <summary>
        /// Gets the response body. This property is read-only.
        /// </summary>
        /// <value>The response body.</value>
        public String ResponseBody
        {
            get
            {
                return responseBody;
            }
        }

        /// <summary>
        /// Gets the network timeout. This property is read-only.
        /// </summary>
        /// <value>The network timeout.</value>
        public Boolean IsTimeout
        {
            get
            {
                // Meaningful only for incoming packets. The outgoing constructor never sets it, so
                // outgoing packets report false.
                return isTimeout;
            }
        }

        /// <summary>
        /// Gets the request the native library asks to send.
        /// </summary>
        public ValviVioSendPacket SendPacket { get; }

        /// <summary>
        /// Gets or sets the answer a handler hands back to the native library.
        /// </summary>
        public ValviVioReceivePacket ReceivePacket { get; set; }

        #endregion

        /// <summary>
        /// Constructor for an outgoing request of the native library.
        /// </summary>
        /// <param name="sendPacket">The request.</param>
        public ValviVioSendReceiveEventArgs(ValviVioSendPacket sendPacket)
            : this(sendPacket.Protocol, sendPacket.Method, sendPacket.Host, sendPacket.Path, null, null)
        {
            SendPacket = sendPacket;
        }

        /// <summary> 
        /// Constructor for a new instance of the ValviVioSendReceiveEventArgs class.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <param name="method">The method.</param>
        /// <param name="host">The host.</param>
        /// <param name="path">The path.</param>
        /// <param name="action">The action.</param>
        /// <param name="requestBody">The request body.</param>
        public ValviVioSendReceiveEventArgs(ValviVioSendPacketProtocol protocol, ValviVioSendPacketMethod method,
            String host, String path, String action, String requestBody)
        {
            // Outgoing: the request body is kept, the response body is null and IsTimeout stays
            // false.
            direction = DirectionType.Outgoing;

            this.protocol = protocol;
            this.method = method;
            this.host = host;
            this.path = path;
            this.action = action;

            this.requestBody = requestBody;
            this.responseBody = null;
        }

        /// <summary> 
        /// Constructor for a new instance of the ValviVioSendReceiveEventArgs class.
        /// </summary>
        /// <param name="protocol">The protocol.</param>
        /// <param name="method">The method.</param>
        /// <param name="host">The host.</param>
        /// <param name="path">The path.</param>
        /// <param name="action">The action.</param>
        /// <param name="responseBody">The response body.</param>
        /// <param name="isTimeout">The network timeout.</param>
        public ValviVioSendReceiveEventArgs(ValviVioSendPacketProtocol protocol, ValviVioSendPacketMethod method,
            String host, String path, String action, String responseBody, Boolean isTimeout)
        {
            // Incoming: the response body and timeout flag are kept, and RequestBody stays null.
            direction = DirectionType.Incoming;

            this.protocol = protocol;
            this.method = method;
            this.host = host;
            this.path = path;
            this.action = action;

            this.responseBody = responseBody;
            this.isTimeout = isTimeout;
        }
    }

    /// <summary>
    /// A log entry stamped with the time it was constructed.
    /// </summary>
    public class ValviVioLogEventArgs : EventArgs
    {
        #region properties

        private ValviVioLogType type = ValviVioLogType.Unknown;
        private String message = null;
        private DateTime time;

        /// <summary>
        /// Gets the type. This property is read-only.
        /// </summary>
        /// <value>The type.</value>
        public ValviVioLogType Type
        {
            get
            {
                return type;
            }
        }

        /// <summary>
        /// Gets the message. This property is read-only.
        /// </summary>
        /// <value>The message.</value>
        public String Message
        {
            get
            {
                return message;
            }
        }
        /// <summary>
        /// Gets the datetime. This property is read-only.
        /// </summary>
        /// <value>The time.</value>
        public DateTime Time
        {
            get
            {
                return time;
            }
        }
        #endregion

        /// <summary> 
        /// Constructor for a new instance of the ValviVioLogEventArgs class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="message">The message.</param>
        public ValviVioLogEventArgs(ValviVioLogType type, String message)
        {
            this.type = type;
            this.message = message;
            // Local time, not UTC, taken when this object is built.
            this.time = DateTime.Now;
        }
    }
}
