/*
 * Defines the JSON event message exchanged as Event objects: a severity type, a numbered action
 * and a text, mapped to the lowercase keys type, action and message by Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace QuasaVo.RDService.Entities
{
    internal enum EventType
    { 
        None,
        Information,
        Warning,
        Error
    }

    internal enum EventAction
    {
        None = 0,

        /// <summary>
        /// The explicit numbers place the plain actions in the 100 block and the Request actions in
        /// the 200 block, and they fix the value written to JSON, since Newtonsoft.Json writes
        /// enums as numbers by default.
        /// </summary>
        Connected = 101,
        Notification = 102,
        Status = 103,
        ReInit = 104,
        RotateKeys = 105,

        RequestStatus = 201,
        RequestReInit = 202,
        RequestRotateKeys = 203
    }

    internal class Event
    {
        [JsonProperty("type")]
        public EventType Type { get; set; }

        [JsonProperty("action")]
        public EventAction Action { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        public Event() : this(EventType.None, EventAction.None)
        {
        }

        /// <summary>
        /// Fills Message with an empty string rather than null.
        /// </summary>
        public Event(EventType type, EventAction action) : this(type, action, string.Empty)
        {
        }

        public Event(EventType type, EventAction action, string message)
        {
            this.Type = type;
            this.Action = action;
            this.Message = message;
        }
    }
}
