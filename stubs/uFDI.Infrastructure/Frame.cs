// Stand-in for the FDI infrastructure API (uFDI.Infrastructure.dll): frame level types. Called members only.
namespace uFDI.Infrastructure.Frame
{
    public enum TraceEventTypes { Off, Error, Warning, Information, Verbose }
}
