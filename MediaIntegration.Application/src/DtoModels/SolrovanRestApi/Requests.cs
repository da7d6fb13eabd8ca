using System;
using Microsoft.AspNetCore.Http;

namespace MediaIntegration.Application.DtoModels.SolrovanRestApi
{
    /// <summary>
    /// Every request to the content server is made as the user of AuthRequest.
    /// </summary>
    public class CreatePhonogramWithoutContentRequest
    {
        public AuthRequest AuthRequest { get; set; }

        public int CategoryId { get; set; }

        public PhonogramDto Phonogram { get; set; }
    }

    public class CreatePhonogramWithContentRequest
    {
        public AuthRequest AuthRequest { get; set; }

        public int CategoryId { get; set; }

        public IFormFile FormFile { get; set; }
    }

    public class UploadContentRequest
    {
        public AuthRequest AuthRequest { get; set; }

        public int Id { get; set; }

        public IFormFile FormFile { get; set; }
    }

    public class DownloadContentRequest
    {
        public AuthRequest AuthRequest { get; set; }

        public int Id { get; set; }

        /// <summary>
        /// The download name offered to the caller.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The stored file name; its extension gives the content type.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// The caller's Range header, passed on when it parses.
        /// </summary>
        public string Range { get; set; }
    }

    public class PhCategoryActionRequest
    {
        public AuthRequest AuthRequest { get; set; }

        public PhCategoryAction PhCategoryAction { get; set; }
    }

    public class ScheduleSliceByPlayerRequest
    {
        public AuthRequest AuthRequest { get; set; }

        /// <summary>
        /// Player id.
        /// </summary>
        public int Id { get; set; }

        public DateTime Date { get; set; }
    }

    public class ScheduleSliceByPlayerProfileRequest
    {
        public AuthRequest AuthRequest { get; set; }

        /// <summary>
        /// Player profile id.
        /// </summary>
        public int Id { get; set; }

        public DateTime Date { get; set; }

        public int ScheduleId { get; set; }
    }
}
