/*
 * Pairs a command result object with a boolean processing-error flag.
 */
namespace POPsService.Models
{
    public class Response
    {
        public bool CommandProcessError { get; set; }
        public object CommandResult { get; set; }
    }
}
