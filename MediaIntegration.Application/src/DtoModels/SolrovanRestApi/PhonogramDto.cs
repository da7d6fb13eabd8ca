/*
 * Carries one phonogram between this service and the content server. The snake_case naming
 * strategy maps each PascalCase property to a lowercase, underscored JSON key, so RuntimePlanned
 * reads and writes "runtime_planned" and SmplSize "smpl_size".
 */
using System;
using MediaIntegration.Domain.D2Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    /// <summary>
    /// A phonogram as the content server sends and takes it, in snake_case JSON
    /// ("runtime_planned", "file_name").
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class PhonogramDto
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// MediaType is read from either a JSON number or an enum member name.
        /// </summary>
        public MediaType Type { get; set; }

        public int Duration { get; set; }

        public int RuntimePlanned { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// These nullable dates stay null when the server omits the key or sends null, while the
        /// non-nullable ints become 0 when their key is absent.
        /// </summary>
        public DateTime? AddDate { get; set; }

        public DateTime? ModifyDate { get; set; }

        public DateTime? LastPlayTime { get; set; }

        public string Album { get; set; }

        public string Artist { get; set; }

        public string Author { get; set; }

        public string Comment { get; set; }

        public string IdNumber { get; set; }

        public int Attributes { get; set; }

        public int Format { get; set; }

        public int Freq { get; set; }

        public int SmplSize { get; set; }

        public int PhStart { get; set; }

        public int PhStop { get; set; }

        public int StartThis { get; set; }

        public int StartNext { get; set; }

        public int Intro { get; set; }

        public int Outro { get; set; }

        public int FadeIn { get; set; }

        public int FadeOut { get; set; }

        public bool OnAir { get; set; }

        public int Version { get; set; }
    }
}
