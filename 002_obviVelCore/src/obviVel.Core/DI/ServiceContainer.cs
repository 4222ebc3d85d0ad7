using Microsoft.Extensions.DependencyInjection;

namespace obviVel.Core.DI;

/// <summary>
/// 얇은 서비스 로케이터.
/// Rhino 진입점(PlugIn)에서 BuildServiceProvider() 결과를 Initialize로 주입.
/// 호출하는 쪽이 필요한 서비스를 Resolve<T>()로 가져옴.
/// </summary>
public sealed class ServiceContainer
{
    private static ServiceContainer? _instance;
    private readonly IServiceProvider _provider;

    private ServiceContainer(IServiceProvider provider) => _provider = provider;

    public static ServiceContainer Instance =>
        _instance ?? throw new InvalidOperationException(
            "ServiceContainer has not been initialized.");

    /// <summary>PlugIn 초기화 시 호출. 중복 호출 시 기존 provider 폐기 후 교체.</summary>
    public static void Initialize(IServiceProvider provider)
    {
        DisposeCurrentProvider();
        _instance = new ServiceContainer(provider);
    }

    public static void Shutdown()
    {
        DisposeCurrentProvider();
        _instance = null;
    }

    public IServiceProvider Provider => _provider;

    public T Resolve<T>() where T : class =>
        _provider.GetRequiredService<T>();

    /// <summary>미등록 시 null (스텁 대체용).</summary>
    public T? TryResolve<T>() where T : class =>
        _provider.GetService<T>();

    private static void DisposeCurrentProvider()
    {
        if (_instance?._provider is IDisposable disposable)
            disposable.Dispose();
    }
}
