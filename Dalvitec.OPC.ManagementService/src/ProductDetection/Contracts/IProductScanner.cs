/*
 * Contract for one scan that returns the detected product.
 */
using Dalvitec.OPC.ManagementService.ProductDetection;

namespace Dalvitec.OPC.ManagementService.ProductDetection.Contracts;

public interface IProductScanner
{
    DetectedProduct Scan();
}
