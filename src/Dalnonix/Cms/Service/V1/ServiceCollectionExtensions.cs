/*
 * The start: what a CMS site calls to add this service. It registers the facades, the CMP access
 * preflight, the controllers (internal, so MVC is told to find them) and the JSON settings, and
 * binds the content type bindings from the host's settings. The host supplies the CMS services
 * and the sign-in.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalnonix.Cms.Service.V1.Content;
using Dalnonix.Cms.Service.V1.Content.Blueprints;
using Dalnonix.Cms.Service.V1.Content.Changesets;
using Dalnonix.Cms.Service.V1.Content.ContentTypeBindings;
using Dalnonix.Cms.Service.V1.Content.ContentTypes;
using Dalnonix.Cms.Service.V1.Internal.Changesets;
using Dalnonix.Cms.Service.V1.Internal.Cmp;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Microsoft.Extensions.DependencyInjection;

namespace Dalnonix.Cms.Service.V1;

public static class ServiceCollectionExtensions
{
    public static IMvcBuilder AddCmsService(this IServiceCollection services)
    {
        services.AddOptions<List<ContentTypeBinding>>().BindConfiguration("ContentTypeBindings");
        services.AddScoped<IInternalChangesetPublishFacade, DefaultInternalChangesetPublishFacade>();
        services.AddScoped<ICmpBlueprintFacade, DefaultCmpBlueprintFacade>();
        services.AddScoped<ICmpContentFacade, DefaultCmpContentFacade>();
        services.AddScoped<CmpAccessPreflight>();
        services.AddScoped<IContentFacade, DefaultContentFacade>();
        services.AddScoped<IBlueprintFacade, DefaultBlueprintFacade>();
        services.AddScoped<IContentTypeFacade, DefaultContentTypeFacade>();
        services.AddScoped<IContentTypeBindingFacade, DefaultContentTypeBindingFacade>();
        services.AddScoped<IChangesetFacade, DefaultChangesetFacade>();
        services.AddScoped<IChangesetItemFacade, DefaultChangesetItemFacade>();

        var assembly = typeof(ServiceCollectionExtensions).Assembly;
        return services.AddControllers()
            .ConfigureApplicationPartManager(manager =>
            {
                if (!manager.ApplicationParts.OfType<AssemblyPart>().Any(x => x.Assembly == assembly))
                {
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
                }

                manager.FeatureProviders.Add(new InternalControllerFeatureProvider());
            })
            .AddMvcOptions(options => options.ModelMetadataDetailsProviders.Add(new ValidateNeverParameterProvider()))
            .AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));
    }

    /// Leaves a body marked [ValidateNever] unvalidated, so that its context checks it instead.
    private sealed class ValidateNeverParameterProvider : IValidationMetadataProvider
    {
        public void CreateValidationMetadata(ValidationMetadataProviderContext context)
        {
            if (context.ParameterAttributes?.OfType<ValidateNeverAttribute>().Any() == true)
            {
                context.ValidationMetadata.ValidateChildren = false;
            }
        }
    }

    /// Finds this assembly's controllers, which are internal.
    private sealed class InternalControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
            => base.IsController(typeInfo)
               || (typeInfo.Assembly == typeof(ServiceCollectionExtensions).Assembly && typeInfo.IsSubclassOf(typeof(ControllerBase)) && !typeInfo.IsAbstract);
    }
}
