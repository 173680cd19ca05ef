// Stand-in for the Windows app-service host and the parts of the Windows SDK projection that
// Program.cs uses, compiled only off Windows. The package's app talks to the helper through this
// connection: here standard input carries its requests, one message a line with entries as
// key=value separated by spaces, and standard output carries the answers in the same form.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus { Completed = 1 }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    // Every operation of this stand-in has finished when it is handed out.
    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;
        private AsyncOperationCompletedHandler<TResult> completed;

        public CompletedOperation(TResult result) => this.result = result;

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get => completed;
            set
            {
                completed = value;
                value?.Invoke(this, AsyncStatus.Completed);
            }
        }

        public TResult GetResults() => result;
    }
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object> { }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
            => Task.FromResult(source.GetResults()).GetAwaiter();
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public static Package Current { get; } = new Package();
        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
        /// <summary>
        /// FamilyName here is the running program's friendly name, unlike Windows, where it is the
        /// package family name of the package.
        /// </summary>
        public string FamilyName => System.AppDomain.CurrentDomain.FriendlyName;
    }
}

namespace Windows.ApplicationModel.Background
{
    public enum BackgroundAccessStatus { AllowedSubjectToSystemPolicy = 5 }

    public static class BackgroundExecutionManager
    {
        /// <summary>
        /// Access is always granted here as AllowedSubjectToSystemPolicy, whereas Windows can also
        /// report that background access is denied.
        /// </summary>
        public static IAsyncOperation<BackgroundAccessStatus> RequestAccessAsync()
            => new CompletedOperation<BackgroundAccessStatus>(BackgroundAccessStatus.AllowedSubjectToSystemPolicy);
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success = 0 }

    public enum AppServiceResponseStatus { Success = 0 }

    public sealed class AppServiceClosedEventArgs { }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request) => Request = request;
        public AppServiceRequest Request { get; }
    }

    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message) => Message = message;
        public ValueSet Message { get; }

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            System.Console.WriteLine(string.Join(" ", message.Select(entry => $"{entry.Key}={entry.Value}")));
            return new CompletedOperation<AppServiceResponseStatus>(AppServiceResponseStatus.Success);
        }
    }

    public sealed class AppServiceConnection
    {
        public string AppServiceName { get; set; }
        public string PackageFamilyName { get; set; }
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// AppServiceName and PackageFamilyName are ignored and Success comes back at once, whereas
        /// Windows reports a failure status when the named service cannot be opened.
        /// </summary>
        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            new Thread(ReadRequests) { IsBackground = true }.Start();
            return new CompletedOperation<AppServiceConnectionStatus>(AppServiceConnectionStatus.Success);
        }

        private void ReadRequests()
        {
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                try
                {
                    var message = new ValueSet();
                    foreach (var entry in line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        var pair = entry.Split('=', 2);
                        message[pair[0]] = pair[1];
                    }
                    RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(new AppServiceRequest(message)));
                }
                catch (System.Exception)
                {
                    // The Windows host turns a failed handler into an error code: the caller gets no answer.
                }
            }
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }
}
