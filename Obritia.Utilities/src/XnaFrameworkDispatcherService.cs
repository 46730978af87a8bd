/*
 * Pumps XNA's FrameworkDispatcher from a UI-thread timer while the application service runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Xna.Framework;

namespace Obritia.Utilities
{
    public class XnaFrameworkDispatcherService : IApplicationService
    {
        private readonly DispatcherTimer _timer;

        public XnaFrameworkDispatcherService()
        {
            // 333333 ticks is about 33.3 ms, roughly 30 updates a second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromTicks(333333) };
            _timer.Tick += (sender, e) => FrameworkDispatcher.Update();
            // One immediate update lets XNA calls work before StartService starts the timer.
            FrameworkDispatcher.Update();
        }

        void IApplicationService.StartService(ApplicationServiceContext context)
        {
            _timer.Start();
        }

        void IApplicationService.StopService()
        {
            _timer.Stop();
        }
    }
}
