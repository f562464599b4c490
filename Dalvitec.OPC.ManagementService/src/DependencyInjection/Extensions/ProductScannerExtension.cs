using Microsoft.Extensions.DependencyInjection;
using Dalvitec.OPC.ManagementService.ProductDetection;
using Dalvitec.OPC.ManagementService.ProductDetection.Contracts;

namespace Dalvitec.OPC.ManagementService.DependencyInjection.Extensions;

internal static class ProductScannerExtension
{
    /// <summary>
    /// Each resolution of IProductScanner gets a new ProductScanner, including the one taken by the
    /// setup runner factory.
    /// </summary>
    public static void AddProductScanner(this IServiceCollection services)
    {
        services.AddTransient<IProductScanner, ProductScanner>();
    }
}
