/*
 * Shows the Windows share sheet for one file from a console process, using a hidden, transparent
 * 1x1 form as the owner window. Main checks the arguments and turns the outcome into an exit code.
 * When the form is shown, it loads the file asynchronously, returns to the UI thread and opens the
 * share UI. The DataRequested handler fills the package, prints READY once, and closes the form
 * when sharing completes, is canceled or fails. A timer also closes the form, which ends the
 * message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using System.Windows.Forms;

static class CalendarShare {
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
    private interface IDataTransferManagerInterop {
        DataTransferManager GetForWindow(IntPtr window, [In] ref Guid iid);
        void ShowShareUIForWindow(IntPtr window);
    }

    [STAThread]
    private static int Main(string[] args) {
        // Any argument count other than two (path, failure message) returns 2 without touching the
        // share UI.
        if (args.Length != 2) {
            return 2;
        }

        try {
            return ShareCalendarFile(args[0], args[1]);
        } catch (Exception error) {
            Console.Error.WriteLine(error);
            return 1;
        }
    }

    private static int ShareCalendarFile(string path, string failureMessage) {
        StorageFile file = null;
        // Set only by the DataRequested handler, this decides the exit code: 0 once a package was
        // filled, otherwise 1.
        bool ready = false;
        Form host = new Form {
            Text = "MOrga",
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new System.Drawing.Size(1, 1),
            Opacity = 0
        };

        TypedEventHandler<DataTransferManager, DataRequestedEventArgs> dataRequested = (sender, args) => {
            try {
                DataPackage package = args.Request.Data;
                package.Properties.Title = System.IO.Path.GetFileNameWithoutExtension(file.Name);
                package.SetStorageItems(new IStorageItem[] { file }, true);
                // Each event is subscribed only where the runtime reports it present; without
                // either, only the timeout closes the form.
                if (Windows.Foundation.Metadata.ApiInformation.IsEventPresent("Windows.ApplicationModel.DataTransfer.DataPackage", "ShareCompleted")) {
                    package.ShareCompleted += (completedPackage, completed) => CloseHost(host);
                }
                if (Windows.Foundation.Metadata.ApiInformation.IsEventPresent("Windows.ApplicationModel.DataTransfer.DataPackage", "ShareCanceled")) {
                    package.ShareCanceled += (canceledPackage, canceled) => CloseHost(host);
                }
                if (!ready) {
                    ready = true;
                    Console.WriteLine("READY");
                }
            } catch (Exception error) {
                Console.Error.WriteLine(error);
                try {
                    // The finally closes the form even if reporting the failure throws.
                    args.Request.FailWithDisplayText(failureMessage);
                } finally {
                    CloseHost(host);
                }
            }
        };

        try {
            // 300000 ms is five minutes.
            using (Timer timeout = new Timer { Interval = 300000 }) {
                IDataTransferManagerInterop interop = (IDataTransferManagerInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(DataTransferManager));
                Guid managerIid = new Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");
                // Reading host.Handle creates the window before Application.Run, so the manager is
                // bound to this form.
                DataTransferManager manager = interop.GetForWindow(host.Handle, ref managerIid);
                manager.DataRequested += dataRequested;
                host.Shown += (sender, args) => {
                    try {
                        var operation = StorageFile.GetFileFromPathAsync(path);
                        operation.Completed = (completedOperation, status) => {
                            // Completed may fire off the UI thread, so the work is marshalled
                            // back; file is assigned before the share UI opens, so DataRequested
                            // can read it.
                            host.BeginInvoke(new Action(() => {
                                try {
                                    file = completedOperation.GetResults();
                                    interop.ShowShareUIForWindow(host.Handle);
                                } catch (Exception error) {
                                    Console.Error.WriteLine(error);
                                    host.Close();
                                }
                            }));
                        };
                    } catch (Exception error) {
                        Console.Error.WriteLine(error);
                        host.Close();
                    }
                };
                timeout.Tick += (sender, args) => host.Close();
                timeout.Start();
                Application.Run(host);
                // Keeps the manager reachable until the message loop ends, so its DataRequested
                // subscription stays alive.
                GC.KeepAlive(manager);
                return ready ? 0 : 1;
            }
        } finally {
            host.Dispose();
        }
    }

    private static void CloseHost(Form host) {
        // BeginInvoke needs a live handle, so closing is skipped before creation or after
        // disposal; an InvalidOperationException from a late race is ignored.
        if (host.IsDisposed || !host.IsHandleCreated) {
            return;
        }
        try {
            host.BeginInvoke(new Action(host.Close));
        } catch (InvalidOperationException) {
        }
    }
}
