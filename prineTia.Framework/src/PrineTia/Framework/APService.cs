/*
 * What ServiceInstaller.ServiceInfo reads from a service's command line: the folder of its
 * program and the value of its --db-path= argument.
 */
namespace prineTia.Framework
{
    public class APService
    {
        public string exepath { get; set; }
        public string dbpath { get; set; }
    }
}
