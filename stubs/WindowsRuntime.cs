// A plain stand-in for the Windows Runtime share broker and storage API, which do not exist under
// Mono. Only what src/CalendarShare.cs calls is here. Its share dialog asks the window's manager for
// the data, then writes "Shared <title>: <paths>" (or "Share failed: <text>") to standard error and,
// as a user who picks a share target would, completes the share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncOperation<TResult> {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    // Runs its work on a worker thread once Completed is set, then calls Completed.
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult> {
        private readonly Func<TResult> work;
        private AsyncOperationCompletedHandler<TResult> completed;
        private TResult result;
        private Exception error;

        public AsyncOperation(Func<TResult> work) {
            this.work = work;
        }

        public AsyncOperationCompletedHandler<TResult> Completed {
            get { return completed; }
            // The work starts only when Completed is set, and each set queues it again. A Windows
            // Runtime operation starts when it is created, and its Completed can be set only once.
            set {
                completed = value;
                ThreadPool.QueueUserWorkItem(state => {
                    try {
                        result = work();
                    } catch (Exception failure) {
                        error = failure;
                    }
                    value(this, error == null ? AsyncStatus.Completed : AsyncStatus.Error);
                });
            }
        }

        public TResult GetResults() {
            if (error != null) {
                throw error;
            }
            return result;
        }
    }
}

namespace Windows.Foundation.Metadata {
    public static class ApiInformation {
        /// <summary>
        /// This looks for a .NET type by reflection rather than reading Windows Runtime metadata.
        /// </summary>
        public static bool IsEventPresent(string typeName, string eventName) {
            Type type = Type.GetType(typeName);
            return type != null && type.GetEvent(eventName) != null;
        }
    }
}

namespace Windows.Storage {
    public interface IStorageItem {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageItem {
        private StorageFile(string path) {
            Path = path;
        }

        public string Path { get; }

        public string Name => System.IO.Path.GetFileName(Path);

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) {
            return new AsyncOperation<StorageFile>(() => {
                if (!File.Exists(path)) {
                    throw new FileNotFoundException("No file at " + path, path);
                }
                return new StorageFile(System.IO.Path.GetFullPath(path));
            });
        }
    }
}

namespace Windows.ApplicationModel.DataTransfer {
    public sealed class DataTransferManager {
        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;

        // The share dialog for this manager's window.
        internal void ShowShareUI() {
            DataRequest request = new DataRequest();
            DataRequested?.Invoke(this, new DataRequestedEventArgs(request));
            if (request.FailureText != null) {
                Console.Error.WriteLine("Share failed: " + request.FailureText);
                return;
            }
            DataPackage package = request.Data;
            Console.Error.WriteLine("Shared " + package.Properties.Title + ": " + string.Join(", ", package.StorageItems.Select(item => item.Path)));
            package.CompleteShare();
        }
    }

    public sealed class DataRequestedEventArgs {
        internal DataRequestedEventArgs(DataRequest request) {
            Request = request;
        }

        public DataRequest Request { get; }
    }

    public sealed class DataRequest {
        internal string FailureText { get; private set; }

        public DataPackage Data { get; } = new DataPackage();

        public void FailWithDisplayText(string text) {
            FailureText = text;
        }
    }

    public sealed class DataPackage {
        internal IStorageItem[] StorageItems { get; private set; } = new IStorageItem[0];

        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();

        public event TypedEventHandler<DataPackage, ShareCompletedEventArgs> ShareCompleted;

        /// <summary>
        /// Nothing in this stub raises ShareCanceled, whereas Windows raises it when the user
        /// dismisses the share dialog.
        /// </summary>
        public event TypedEventHandler<DataPackage, object> ShareCanceled;

        /// <summary>
        /// readOnly is ignored in this stub.
        /// </summary>
        public void SetStorageItems(IEnumerable<IStorageItem> value, bool readOnly) {
            StorageItems = value.ToArray();
        }

        internal void CompleteShare() {
            ShareCompleted?.Invoke(this, new ShareCompletedEventArgs());
        }
    }

    public sealed class DataPackagePropertySet {
        public string Title { get; set; }
    }

    public sealed class ShareCompletedEventArgs {
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime {
    // Mono's own throws NotImplementedException; this one hands out the share broker's factory.
    public static class WindowsRuntimeMarshal {
        /// <summary>
        /// The type argument is ignored: each call gives a new broker proxy, where the real method
        /// returns the factory for the named runtime class.
        /// </summary>
        public static IActivationFactory GetActivationFactory(Type type) {
            return (IActivationFactory)new ShareBroker().GetTransparentProxy();
        }
    }

    // Stands for the broker's COM object, which the program reaches through its IDataTransferManagerInterop.
    internal sealed class ShareBroker : RealProxy, IRemotingTypeInfo {
        private static readonly Guid InteropIid = new Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8");
        private static readonly Dictionary<IntPtr, DataTransferManager> Managers = new Dictionary<IntPtr, DataTransferManager>();

        public ShareBroker() : base(typeof(IActivationFactory)) {
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o) {
            return fromType.GUID == InteropIid;
        }

        public override IMessage Invoke(IMessage message) {
            // GetForWindow(window, ref iid) and ShowShareUIForWindow(window) both name the window first.
            IMethodCallMessage call = (IMethodCallMessage)message;
            IntPtr window = (IntPtr)call.Args[0];
            object result = null;
            if (call.MethodName == "GetForWindow") {
                DataTransferManager manager;
                if (!Managers.TryGetValue(window, out manager)) {
                    Managers[window] = manager = new DataTransferManager();
                }
                result = manager;
            } else {
                Managers[window].ShowShareUI();
            }
            return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
        }
    }
}
