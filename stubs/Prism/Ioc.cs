// Stand-in for Prism's container abstractions (Prism.Ioc, Prism.Modularity) and a container that
// hands the resolving to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView, TViewModel>(string name);
    }

    public interface IContainerProvider
    {
        T Resolve<T>() where T : notnull;
    }

    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
        void Populate(IServiceCollection services);
    }

    /// <summary>
    /// Collects service descriptors, builds the provider on the first resolve, and keeps the
    /// navigation names with their view and view-model types.
    /// </summary>
    public sealed class ServiceCollectionContainer : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        public Dictionary<string, (Type View, Type ViewModel)> Navigation { get; } = new(StringComparer.Ordinal);

        public IServiceProvider Provider => _provider ??= _services.BuildServiceProvider();

        public void Populate(IServiceCollection services)
        {
            if (_provider is not null)
                throw new InvalidOperationException("The container is already built.");
            foreach (var descriptor in services) _services.Add(descriptor);
        }

        public void RegisterForNavigation<TView, TViewModel>(string name)
            => Navigation[name] = (typeof(TView), typeof(TViewModel));

        public T Resolve<T>() where T : notnull => Provider.GetRequiredService<T>();
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);

        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }
}
