/*
 * Settings holding type-name strings; ServiceType names a class resolvable by Type.GetType.
 */
namespace Melmedex.Tools.Common
{
    public class ServiceSettings
    {
        public string Type { get; set; }
        public string ServiceType { get; set; }
    }
}
