/*
 * Defines the MediatR request to delete one player profile of an API client, whose result carries
 * no data. It also defines the rule that both ids be set.
 */
using FluentValidation;
using MediatR;
using CommonUtils;
using MediaIntegration.Application.Logger;
using MediaIntegration.Application.Services.Api;
using MediaIntegration.Domain.ApiModels.Common;
using MediaIntegration.Domain.ApiModels.RemotePlayers;
using MediaIntegration.Domain.Enums;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MediaIntegration.Application.UseCases.PlayerProfiles
{
    public class DeletePlayerProfileCommand : IRequest<BusinessActionResult>
    {
        public int ApiClientId  { get; }
        public int Id           { get; }

        public DeletePlayerProfileCommand(int api_client_id, int id)
        {
            ApiClientId = api_client_id;
            Id          = id;
        }

        public override string ToString()
        {
            // Newtonsoft writes the public properties, so client 5 and profile 12 give
            // DeletePlayerProfileCommand: {"ApiClientId":5,"Id":12}.
            var serialized = JsonConvert.SerializeObject(this);
            return $"DeletePlayerProfileCommand: {serialized}";
        }
    }

    public class DeletePlayerProfileValidator : AbstractValidator<DeletePlayerProfileCommand>
    {
        public DeletePlayerProfileValidator()
        {
            // NotEmpty rejects 0, the int default, for each id.
            RuleFor(x => x.ApiClientId).NotEmpty();
            RuleFor(x => x.Id).NotEmpty();
        }
    }
}
