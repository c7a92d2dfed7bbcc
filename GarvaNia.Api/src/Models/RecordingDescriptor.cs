/*
 * Holds one recording entry as it is deserialized from JSON, with device, time range, URI,
 * processing status and user fields. FFStatus gives names to the processing states.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace GarvaNia.Api.Models
{
    /// <summary>
    /// The values 1, 2 and 4 are separate bits, so a combined status such as 3 holds both TRIM and
    /// STABILIZE.
    /// </summary>
    public enum FFStatus
    {
        TRIM = 1,
        STABILIZE = 2,
        REDACTED = 4
    }

    /// <summary>
    /// Describing recording item from Dallabex Cloud API
    /// </summary>
    public class RecordingDescriptor
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("DeviceId")]
        public uint DeviceId { get; set; }

        [JsonProperty("startDate")]
        public DateTimeOffset Start { get; set; }

        [JsonProperty("stopDate")]
        public DateTimeOffset Stop { get; set; }

        [JsonProperty("uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Nullable, so a missing or null ffstatus in the JSON leaves this null rather than a
        /// default status.
        /// </summary>
        [JsonProperty("ffstatus")]
        public FFStatus? Status { get; set; }

        [JsonProperty("DeviceUserId")]
        public string DeviceUserId { get; set; }

        [JsonProperty("userId")]
        public string UserId { get; set; }

        [JsonProperty("userReference")]
        public string UserReference { get; set; }

        [JsonProperty("externalId")]
        public string ExternalId { get; set; }

        [JsonProperty("username")]
        public string UserName { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("createdAt")]
        public DateTimeOffset CreatedAt { get; set; }

        /// <summary>
        /// Unlike CreatedAt, this is nullable, so a record that has never been updated can leave it
        /// empty.
        /// </summary>
        [JsonProperty("updatedAt")]
        public DateTimeOffset? UpdatedAt { get; set; }
    }
}
