/*
 * Calls an action repeatedly, waiting one period before each call, until the token is cancelled; a
 * cancellation during the wait makes Task.Delay throw, which ends Run as a cancelled task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LibIpConnector.Model
{
    class PeriodicTask
    {
        private readonly Action action;
        private readonly TimeSpan period;
        private readonly CancellationToken cancellationToken;

        public PeriodicTask(Action action, TimeSpan period, CancellationToken cancellationToken)
        {
            this.action = action;
            this.period = period;
            this.cancellationToken = cancellationToken;
        }

        public async Task Run()
        {
            while (!cancellationToken.IsCancellationRequested) {
                await Task.Delay(period, cancellationToken);
                // Skips the action if cancellation arrived after the delay finished.
                if (!cancellationToken.IsCancellationRequested)
                    action();
            }
        }
    }
}
