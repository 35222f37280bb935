/*
 * Sends a license request to a path, asynchronously returning a LicenseResponse.
 */
using System.Threading.Tasks;

namespace PrilaRel.Shared.Licensing
{
    internal interface ILicenseTransport
    {
        Task<LicenseResponse> PostAsync(string path, object request);
    }
}
