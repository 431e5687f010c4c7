/*
 * Captures screens of a registered window across cultures through one process-wide instance
 * obtained from Main. Callers register the window with RegisterAppWindow first; every capture call
 * does nothing while none is registered. The UI-thread entry awaits capture directly. The non-UI
 * entry posts the work to the WPF dispatcher and blocks until it ends. Both entries activate the
 * window and then capture all cultures.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using DorviNor;

namespace utilities
{
    public class ScreenCapturer
    {
        private static readonly object objLock = new object();
        /// <summary>
        /// Main checks _main, locks and checks again, so two racing threads never both create an
        /// instance. Marking the field volatile lets a reader outside the lock see the finished
        /// instance.
        /// </summary>
        private static volatile ScreenCapturer _main;

        public ICapturableWindow AppWindow { get; private set; }

        public void RegisterAppWindow(ICapturableWindow appWindow)
        {
            AppWindow = appWindow;
        }

        #region capture interfaces

        public async Task RunInUIThread(string viewName)
        {
            if (AppWindow != null)
            {
                AppWindow.Activate();
            }
            await RunCaptureScreens(viewName);
        }

        public  void RunInNonUIThread(string viewName)
        {
            using (AutoResetEvent captureJobDoneSignal = new AutoResetEvent(false))
            {
                // BeginInvoke returns at once, and the event is what makes this method wait. Send
                // is the highest dispatcher priority, so the lambda runs ahead of other queued
                // work.
                Application.Current.Dispatcher.BeginInvoke(
                    new Action(async () =>
                    {
                        if (AppWindow != null)
                        {
                            AppWindow.Activate();
                        }

                        try
                        {
                            await RunCaptureScreens(viewName);
                        }
                        catch (Exception ex)
                        {
                            LogWrapper.Logger.Error("Failed to capture screens of " + viewName + " with exception: " + ex);
                        }
                        finally
                        {
                            // The signal is set in finally so that WaitOne is released whether
                            // capture ends or throws.
                            captureJobDoneSignal.Set();
                        }
                    }),
                    DispatcherPriority.Send);

                // This must not run on the UI thread: it would block the dispatcher that has to
                // run the lambda, so it would never return.
                captureJobDoneSignal.WaitOne();
            }
        }

        public async Task CaptureAllCultures(string viewName)
        {
            if (AppWindow != null)
            {
                await AppWindow.CaptureAllCulturesScreens(viewName);
            }
        }

        public async Task CaptureSpecialCultures(string viewName)
        {
            List<string> cultures = new List<string> { LanguageInfo.arAE, LanguageInfo.zhCN, LanguageInfo.zhTW, LanguageInfo.elGR, LanguageInfo.heIL, LanguageInfo.enUS};
            if (AppWindow != null)
            {
                await AppWindow.CaptureScreensByCultures(viewName, cultures);
            }
        }

        public async Task CaptureRTLCultures(string viewName)
        {
            List<string> cultures = new List<string> { LanguageInfo.arAE, LanguageInfo.heIL };
            if (AppWindow != null)
            {
                await AppWindow.CaptureScreensByCultures(viewName, cultures);
            }
        }

        public async Task CaptureEnglishUSCulture(string viewName)
        {
            List<string> cultures = new List<string> { LanguageInfo.enUS };
            if (AppWindow != null)
            {
                await AppWindow.CaptureScreensByCultures(viewName, cultures);
            }
        }


        #endregion

        /// <summary>
        /// Both public entries go through here, so changing which cultures they capture means
        /// changing this one call.
        /// </summary>
        private async Task RunCaptureScreens(string viewName)
        {
            await this.CaptureAllCultures(viewName);
        }

        public static ScreenCapturer Main
        {
            get
            {
                if (_main == null)
                {
                    lock (objLock)
                    {
                        if (_main == null)
                        {
                            _main = new ScreenCapturer();
                        }
                    }
                }
                return _main;
            }
        }
    }
}
