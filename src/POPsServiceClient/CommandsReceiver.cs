/*
 * Runs a request's command by calling, with its data as arguments, the public static clsDBProcess
 * method it names; failures are logged with the sender's address and answered with an error flag.
 */
using System;
using System.Reflection;
using POPsService.Models;
using ZENMETOR.Util;

namespace POPsServiceClient
{
    public class CommandsReceiver
    {
        public Response Receive(Request request)
        {
            try
            {
                var method = typeof(clsDBProcess).GetMethod(request.CommandName, BindingFlags.Public | BindingFlags.Static)
                    ?? throw new MissingMethodException(nameof(clsDBProcess), request.CommandName);
                return new Response { CommandResult = method.Invoke(null, request.CommandData) };
            }
            catch (Exception ex)
            {
                // Invoke wraps an exception thrown inside the called method, so the inner
                // exception carries its real message.
                POPsService.POPsService.WriteLog(request.SourceAddress + "\t" + (ex.InnerException ?? ex).Message);
                return new Response { CommandProcessError = true };
            }
        }
    }
}
