/*
 * Runs CommandVerifyPort on a port and returns whether it answered the echo with rc 0.
 */
using System;
using Updater.Services;
using System.Threading;
using Updater.Services.Commands;
using System.Threading.Tasks;

namespace Updater.Services
{
    public static class PortVerifier
    {
        public static async Task<bool> VerifyPort(string port)
        {
            var command = new CommandVerifyPort(port);
            return await command.Execute(new CancellationToken());
        }


        public static async Task<bool> VerifyPort(string port, CancellationToken token)
        {
            // Passing the token to Task.Run makes an already-canceled token produce a canceled
            // task, which throws on await instead of returning false.
            return await Task.Run(async () => {
                return await new CommandVerifyPort(port).Execute(token);
                }, token);
        }
    }
}
