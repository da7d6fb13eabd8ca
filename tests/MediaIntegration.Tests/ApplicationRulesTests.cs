/*
 * Checks application-layer rules without the web host. It covers the validation pipeline behavior,
 * the order in which the mediator runs validators and handlers, reading ApiServiceConfig from
 * configuration, and the JSON of user and hook configs. It also covers the ApiUserDtoConfigHelper
 * and ApiUserCompareHelper rules for edit ranges, allowed blocks and stamps. BuildMediator builds
 * a service collection from in-memory settings, so requests go through the registered pipeline.
 * The other tests call the helpers directly with hand-built DTOs. Several tests read DateTime.Now
 * or DateTime.Today, so their expected values move with the clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommonUtils;
using FluentValidation;
using MediaIntegration.Application;
using MediaIntegration.Application.Behaviour;
using MediaIntegration.Application.Configs;
using MediaIntegration.Application.DtoModels.ApiAdministration;
using MediaIntegration.Application.DtoModels.ApiAdministration.Helpers;
using MediaIntegration.Application.DtoModels.Mp;
using MediaIntegration.Application.UseCases.MediaItems;
using MediaIntegration.Application.UseCases.PlayerMediaPlan;
using MediaIntegration.Domain.ApiModels.Configs;
using MediaIntegration.Domain.ApiModels.WebHooks.EventParams;
using MediaIntegration.Domain.D2Models.Enums;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MediaIntegration.Tests
{
    public class ApplicationRulesTests
    {
        /// <summary>
        /// The smallest request that fits the behavior: one int to validate and a
        /// BusinessActionResult&lt;int&gt; reply.
        /// </summary>
        public class Ping : IRequest<BusinessActionResult<int>>
        {
            public int Value { get; set; }
        }

        [Fact]
        public async Task Validation_behavior_answers_a_failed_request_itself_and_passes_a_valid_one_on()
        {
            var validator = new InlineValidator<Ping>();
            // Value 0 fails this rule and 1 passes, which the two calls below use.
            validator.RuleFor(x => x.Value).GreaterThan(0);
            var behavior = new RequestValidationBehavior<Ping, BusinessActionResult<int>>(new IValidator<Ping>[] { validator });
            var calls = 0;
            // The calls counter shows whether the behavior went on to the next step; when it does,
            // next answers 7.
            RequestHandlerDelegate<BusinessActionResult<int>> next = () => { calls++; return Task.FromResult(new BusinessActionResult<int>(7)); };

            // The failing request must come back as a 400 with the validator's message as public
            // text, and next must not run.
            var failed = await behavior.Handle(new Ping { Value = 0 }, CancellationToken.None, next);
            Assert.Equal(0, calls);
            Assert.True(failed.HasErrors && failed.HasPublicErrorText);
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
            Assert.Contains("'Value' must be greater than '0'", failed.Error);

            // A valid request runs next once and gets its result back unchanged.
            var passed = await behavior.Handle(new Ping { Value = 1 }, CancellationToken.None, next);
            Assert.Equal(1, calls);
            Assert.Equal(7, passed.Result);
        }

        private static IMediator BuildMediator()
        {
            // These are the keys ApiServiceConfig reads. The only allowed media extension is .mp3,
            // which is why the upload error below lists exactly "(.mp3)".
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Pelrodex"] = "Server=127.0.0.1",
                ["SolrovanRestApiServiceOptions:BaseAddress"] = "http://127.0.0.1/",
                ["SolrovanRestApiServiceOptions:MediaItemExtensions:0"] = ".mp3",
                ["CacheUpdateOptions:DefaultTimerInterval"] = "1000",
                ["CacheUpdateOptions:DefaultUpdateIntervalMagnifier"] = "2",
            }).Build();
            var services = new ServiceCollection();
            services.AddLogging();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddSingleton<ApiServiceConfig>();
            services.AddMpIntegrationServices();
            return services.BuildServiceProvider().GetRequiredService<IMediator>();
        }

        [Fact]
        public async Task Registered_validators_run_before_the_handler_is_built()
        {
            // The handlers' services are not registered: a request that reached its handler would
            // fail with a non-public error instead of the validation message.
            var mediator = BuildMediator();

            // Changing only the second argument from 0 to 2 turns the 'Id' message into a handler
            // failure, so the empty-Id rule checks that argument.
            var result = await mediator.Send(new ReadPlayerMediaPlanCommand(1, 0));
            Assert.True(result.HasPublicErrorText);
            Assert.Contains("'Id' must not be empty", result.Error);

            // A one-byte file named clip.txt has an extension outside the configured list, so
            // validation stops the upload before its handler.
            var file = new FormFile(new MemoryStream(new byte[] { 1 }), 0, 1, "form_file", "clip.txt");
            var upload = await mediator.Send(new UploadMediaItemContentCommand(1, 2, file));
            Assert.True(upload.HasPublicErrorText);
            Assert.Contains("The extension must be one of (.mp3)", upload.Error);

            // This request passes validation, reaches the handler, and fails there. The error is
            // non-public, which proves validation alone produced the messages above.
            var valid = await mediator.Send(new ReadPlayerMediaPlanCommand(1, 2));
            Assert.True(valid.HasErrors);
            Assert.False(valid.HasPublicErrorText);
        }

        [Fact]
        public void Api_service_config_reads_the_settings()
        {
            // MediaItemExtensions comes from a JSON array and the cache options from JSON numbers,
            // not strings as in BuildMediator.
            var config = new ApiServiceConfig(new ConfigurationBuilder().AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(
                @"{""ConnectionStrings"":{""Pelrodex"":""db""},
                   ""SolrovanRestApiServiceOptions"":{""BaseAddress"":""http://h/"",""MediaItemExtensions"":["".mp3"","".wav""]},
                   ""CacheUpdateOptions"":{""DefaultTimerInterval"":500,""DefaultUpdateIntervalMagnifier"":3}}"))).Build());

            Assert.Equal("db", config.PelrodexConnectionString);
            Assert.Equal("http://h/", config.SolrovanRestApiServiceOptions.BaseAddress);
            Assert.Equal(new[] { ".mp3", ".wav" }, config.SolrovanRestApiServiceOptions.MediaItemExtensions);
            Assert.Equal(500, config.CacheUpdateOptions.DefaultTimerInterval);
            Assert.Equal(3, config.CacheUpdateOptions.DefaultUpdateIntervalMagnifier);
        }

        [Fact]
        public void Config_json_round_trips_and_empty_gives_defaults()
        {
            // reserveIntervalLimit is not in the JSON, yet it reads back as 24, so that is the
            // default. allowedBlocks 4 reads back as OnlyExplicitly.
            var config = ApiUserDtoConfigHelper.Deserialize(@"{""apiConfig"":{""daysLimit"":7},""allowedBlocks"":4}");
            Assert.Equal(7, config.ApiConfig.DaysLimit);
            Assert.Equal(24, config.ApiConfig.ReserveIntervalLimit);
            Assert.Equal(AllowedBlocks.OnlyExplicitly, config.AllowedBlocks);

            var again = ApiUserDtoConfigHelper.Deserialize(ApiUserDtoConfigHelper.Serialize(config));
            Assert.Equal(7, again.ApiConfig.DaysLimit);
            Assert.Equal(AllowedBlocks.OnlyExplicitly, again.AllowedBlocks);

            // A null string, an empty string and the JSON literal null each give a config with no
            // ApiConfig and AllowedBlocks.Blocked.
            foreach (var empty in new[] { null, "", "null" })
            {
                var defaults = ApiUserDtoConfigHelper.Deserialize(empty);
                Assert.Null(defaults.ApiConfig);
                Assert.Equal(AllowedBlocks.Blocked, defaults.AllowedBlocks);
            }

            // The callback headers dictionary must survive a serialize and deserialize round trip.
            var hook = ApiUserHookDtoConfigHelper.Deserialize(ApiUserHookDtoConfigHelper.Serialize(
                new ApiUserHookConfig { CallbackHeaders = new Dictionary<string, string> { ["X-Key"] = "1" } }));
            Assert.Equal("1", hook.CallbackHeaders["X-Key"]);
        }

        /// <summary>
        /// Builds a user with only the allowed-blocks setting and DaysLimit, which the range and
        /// block tests need.
        /// </summary>
        private static ApiUserDto User(AllowedBlocks allowed_blocks, int days_limit = 7) => new ApiUserDto
        {
            Config = new ApiUserConfig { ApiConfig = new IntegrationApiConfig { DaysLimit = days_limit }, AllowedBlocks = allowed_blocks }
        };

        [Fact]
        public void Spot_edit_range_runs_from_now_to_today_plus_days_limit_and_only_narrows()
        {
            var user = User(AllowedBlocks.All);
            // With DaysLimit 7, the range may end at most at midnight seven days from today.
            var limit = DateTime.Today.AddDays(7);

            var before = DateTime.Now;
            // With no bounds given, the range starts at the current time, between the two reads of
            // DateTime.Now, and ends at the limit.
            var (start, end) = ApiUserDtoConfigHelper.GetSpotEditRange(user, null, null);
            Assert.InRange(start, before, DateTime.Now);
            Assert.Equal(limit, end);

            (start, end) = ApiUserDtoConfigHelper.GetSpotEditRange(user, DateTime.Today.AddDays(-3), DateTime.Today.AddDays(30));
            // A request from three days ago to thirty days ahead is narrowed: the start is raised
            // to now and the end is lowered to the limit.
            Assert.InRange(start, before, DateTime.Now);
            Assert.Equal(limit, end);

            var from = DateTime.Today.AddDays(2);
            var to = DateTime.Today.AddDays(3);
            // Bounds already inside the range come back unchanged. Given only a start, the start
            // is kept.
            Assert.Equal((from, to), ApiUserDtoConfigHelper.GetSpotEditRange(user, from, to));
            Assert.Equal(from, ApiUserDtoConfigHelper.GetSpotEditRange(user, from).Item1);
        }

        [Fact]
        public void Allowed_blocks_follow_the_user_setting()
        {
            // Builds a block whose media type is passed as an int, with play block id 1 unless one
            // is given.
            BlockFreeTimeInfo Block(BlockMediaType type, int play_block_id = 1) => new BlockFreeTimeInfo("b", play_block_id, (int) type, 0);

            // Blocked refuses even commercials, while All admits even the plain Block type.
            Assert.False(ApiUserDtoConfigHelper.IsAllowedBlock(User(AllowedBlocks.Blocked), Block(BlockMediaType.Commercials)));
            Assert.True(ApiUserDtoConfigHelper.IsAllowedBlock(User(AllowedBlocks.All), Block(BlockMediaType.Block)));

            var all_media = User(AllowedBlocks.AllMedia);
            // AllMedia admits media types such as Music but not Block or Undefined.
            Assert.True(ApiUserDtoConfigHelper.IsAllowedBlock(all_media, Block(BlockMediaType.Music)));
            Assert.False(ApiUserDtoConfigHelper.IsAllowedBlock(all_media, Block(BlockMediaType.Block)));
            Assert.False(ApiUserDtoConfigHelper.IsAllowedBlock(all_media, Block(BlockMediaType.Undefined)));

            var linked = User(AllowedBlocks.OnlyLinked);
            // OnlyLinked admits a block when the user is linked to a category of the same media
            // type. Here Commercials is linked and News is not.
            linked.ApiUserToCategories.Add(new ApiUserToCategoryDto { CategoryId = 5, Category = new PhCategoryDto { Id = 5, Type = MediaType.Commercials } });
            Assert.True(ApiUserDtoConfigHelper.IsAllowedBlock(linked, Block(BlockMediaType.Commercials)));
            Assert.False(ApiUserDtoConfigHelper.IsAllowedBlock(linked, Block(BlockMediaType.News)));

            var explicitly = User(AllowedBlocks.OnlyExplicitly);
            // OnlyExplicitly goes by play block id alone: 12 is listed and admitted, 13 is not,
            // although both blocks are News.
            explicitly.ApiUserPlayBlocks.Add(new ApiUserPlayBlockDto { PlayBlockId = 12 });
            Assert.True(ApiUserDtoConfigHelper.IsAllowedBlock(explicitly, Block(BlockMediaType.News, 12)));
            Assert.False(ApiUserDtoConfigHelper.IsAllowedBlock(explicitly, Block(BlockMediaType.News, 13)));
        }

        [Fact]
        public void Api_user_stamps_compare_with_children_in_any_order()
        {
            // Stamps are eight bytes that differ only in the last one.
            byte[] Stamp(byte b) => new byte[] { 0, 0, 0, 0, 0, 0, 0, b };
            // Builds a user with a covenantee and two hooks. Only the first hook's stamp is
            // chosen, and reversed swaps the hooks' order.
            ApiUserDto Read(byte hook_stamp, bool reversed)
            {
                var user = new ApiUserDto { Id = 1, Stamp = Stamp(1), Covenantee = new CovenanteeDto { Id = 2, Stamp = Stamp(1) } };
                var hooks = new List<ApiUserHookDto> { new ApiUserHookDto { Id = 3, Stamp = Stamp(hook_stamp) }, new ApiUserHookDto { Id = 4, Stamp = Stamp(1) } };
                if (reversed) hooks.Reverse();
                user.ApiUserHooks = hooks;
                return user;
            }

            // Equal stamps in swapped hook order compare equal. A hook stamp of 2 instead of 1
            // compares unequal, and so does a user whose covenantee is missing.
            Assert.True(ApiUserCompareHelper.CompareStampExtended(Read(1, false), Read(1, true)));
            Assert.False(ApiUserCompareHelper.CompareStampExtended(Read(1, false), Read(2, false)));
            var no_covenantee = Read(1, false);
            no_covenantee.Covenantee = null;
            Assert.False(ApiUserCompareHelper.CompareStampExtended(Read(1, false), no_covenantee));
        }
    }
}
