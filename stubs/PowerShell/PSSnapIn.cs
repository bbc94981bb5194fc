// Stand-in for System.Management.Automation.PSSnapIn, the Windows PowerShell snap-in base class,
// which no served package holds: only the members the snap-in overrides.
namespace System.Management.Automation
{
    public abstract class PSSnapIn
    {
        public abstract string Name { get; }
        public abstract string Vendor { get; }
        public abstract string Description { get; }
    }
}
