/*
 * Holder pairing a workflow name with a start-from-portal flag.
 */
namespace Melmedex.Application.Core
{
    public class Exec
    {
        public string Workflow { get; set; }
        public bool StartFromPortal { get; set; }
    }
}
