/*
 * Service-locator contract that resolves one service of a type, optionally with a string or a
 * Castle MicroKernel Arguments, or resolves all services of that type.
 */
using Castle.MicroKernel;

namespace Evvefen.StripLib.Core
{
    public interface IApplicationServices
    {
        void Initialize();
        T    GetApplicationService<T>();
        T    GetApplicationService<T>(string argument);
        T    GetApplicationService<T>(Arguments arguments);
        T[]  GetAllApplicationServices<T>();
    }
}
