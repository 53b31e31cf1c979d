// Stand-in for Prism's Microsoft.Practices.Prism.Logging namespace: Dorbelio.GartaLin.Connectivity imports it but calls no
// member, so only the logger interface name is held here.
namespace Microsoft.Practices.Prism.Logging
{
    public interface ILoggerFacade
    {
    }
}
