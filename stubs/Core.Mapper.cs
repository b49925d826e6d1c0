// Stand-in for the package Jalvavik.Core (namespaces Jalvavik.Core.Mapper and
// Jalvavik.Core.Mapper.Dependency): the type mapper dispatching to registered cases.

namespace Jalvavik.Core.Mapper
{
    /// <summary>Maps a model (entity) to a response.</summary>
    public interface IMapperFromCase<TResponse, TModel>
    {
        TResponse MapFromModel(TModel model, object? context);
    }

    /// <summary>Maps a request to a model (entity).</summary>
    public interface IMapperToCase<TRequest, TModel>
    {
        TModel MapToModel(TRequest request, object? context);
    }

    /// <summary>Maps a request to a model and a model to a response.</summary>
    public interface IBidirectionalMapperCase<TRequest, TResponse, TModel>
        : IMapperFromCase<TResponse, TModel>, IMapperToCase<TRequest, TModel>;

    /// <summary>Maps between types through the cases registered with <c>AddTypeMapper</c>.</summary>
    public interface ITypeMapper
    {
        TResponse MapFromModel<TResponse, TModel>(TModel model);

        IList<TResponse> MapManyFromModels<TResponse, TModel>(IEnumerable<TModel> models);

        TModel MapToModel<TRequest, TModel>(TRequest request);
    }
}

namespace Jalvavik.Core.Mapper.Dependency
{
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>The mapper cases, keyed by their source and target types.</summary>
    public sealed class TypeMapperOptions
    {
        internal Dictionary<(Type Response, Type Model), object> FromCases { get; } = [];
        internal Dictionary<(Type Request, Type Model), object> ToCases { get; } = [];

        public void AddCase<TRequest, TResponse, TModel>(IBidirectionalMapperCase<TRequest, TResponse, TModel> mapperCase)
        {
            AddCase<TResponse, TModel>((IMapperFromCase<TResponse, TModel>)mapperCase);
            AddCase<TRequest, TModel>((IMapperToCase<TRequest, TModel>)mapperCase);
        }

        public void AddCase<TResponse, TModel>(IMapperFromCase<TResponse, TModel> mapperCase) =>
            FromCases[(typeof(TResponse), typeof(TModel))] = mapperCase;

        public void AddCase<TRequest, TModel>(IMapperToCase<TRequest, TModel> mapperCase) =>
            ToCases[(typeof(TRequest), typeof(TModel))] = mapperCase;
    }

    public static class TypeMapperInjectorExtension
    {
        /// <summary>Registers the singleton <see cref="ITypeMapper"/> with the cases the options add.</summary>
        public static IServiceCollection AddTypeMapper(this IServiceCollection services, Action<TypeMapperOptions> configure)
        {
            var options = new TypeMapperOptions();
            configure(options);
            services.AddSingleton<ITypeMapper>(new TypeMapper(options));
            return services;
        }
    }

    internal sealed class TypeMapper(TypeMapperOptions options) : ITypeMapper
    {
        public TResponse MapFromModel<TResponse, TModel>(TModel model) =>
            FromCase<TResponse, TModel>().MapFromModel(model, null);

        public IList<TResponse> MapManyFromModels<TResponse, TModel>(IEnumerable<TModel> models)
        {
            var mapperCase = FromCase<TResponse, TModel>();
            return models.Select(m => mapperCase.MapFromModel(m, null)).ToList();
        }

        public TModel MapToModel<TRequest, TModel>(TRequest request) =>
            options.ToCases.TryGetValue((typeof(TRequest), typeof(TModel)), out var mapperCase)
                ? ((IMapperToCase<TRequest, TModel>)mapperCase).MapToModel(request, null)
                : throw new InvalidOperationException($"No mapper case from {typeof(TRequest).Name} to {typeof(TModel).Name}");

        private IMapperFromCase<TResponse, TModel> FromCase<TResponse, TModel>() =>
            options.FromCases.TryGetValue((typeof(TResponse), typeof(TModel)), out var mapperCase)
                ? (IMapperFromCase<TResponse, TModel>)mapperCase
                : throw new InvalidOperationException($"No mapper case from {typeof(TModel).Name} to {typeof(TResponse).Name}");
    }
}
