/*
 * Checks an uploaded media file. It must have a positive length and a file name whose extension,
 * compared case-insensitively, is in the configured list, and the error message lists every
 * allowed extension.
 */
using System.IO;
using System.Linq;
using FluentValidation;
using Microsoft.AspNetCore.Http;
using MediaIntegration.Application.Configs;

namespace MediaIntegration.Application.UseCases.MediaItems
{
	public class MediaFormFileValidator : AbstractValidator<IFormFile>
	{
		public MediaFormFileValidator(ApiServiceConfig config)
		{
			var media_extensions = config.SolrovanRestApiServiceOptions.MediaItemExtensions;
			RuleFor(x => x.Length).GreaterThan(0);
			// Path.GetExtension keeps the dot, so "clip.MP4" gives ".MP4", which matches only list
			// entries that are written with the dot.
			RuleFor(x => x.FileName).NotEmpty().Must(filename => media_extensions.Contains(Path.GetExtension(filename), System.StringComparer.InvariantCultureIgnoreCase))
				.WithMessage("The extension must be one of ("  + string.Join(",",  media_extensions) + ")");
		}
	}
}
