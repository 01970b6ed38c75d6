/*
 * Carries a named command, its argument values and its source address.
 */
namespace POPsService.Models
{
    public class Request
    {
        public string CommandName { get; set; }
        public object[] CommandData { get; set; }
        public string SourceAddress { get; set; }
    }
}
