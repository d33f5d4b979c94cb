using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using IxtaVel.Common.LanteTorWCF;
using SLDataContracts;

namespace IxtaVel.Common
{
    /// <summary>
    /// The LanteTorWCF proxy, event-based as a Silverlight service reference makes it:
    /// XxxAsync() runs the call on a worker thread and raises XxxCompleted on the thread that
    /// started it (the UI thread), through an AsyncOperation so that thread's context counts the
    /// call as outstanding until its completion has run. Reading the arguments' Result throws the
    /// call's error.
    /// </summary>
    public class WCFClient
    {
        static readonly Dictionary<string, ChannelFactory<ILanteTorWCF>> factories = new Dictionary<string, ChannelFactory<ILanteTorWCF>>();

        readonly string remoteAddress;

        public event EventHandler<GetLinksDetailCompletedEventArgs> GetLinksDetailCompleted;
        public event EventHandler<ProcessRequestCompletedEventArgs> ProcessRequestCompleted;

        /// <summary>
        /// The service of the site the application came from: BASE/Services/LanteTorWCF.svc.
        /// </summary>
        public WCFClient()
            : this(CommonMethods.GetBaseUri() + "/Services/LanteTorWCF.svc")
        {
        }

        public WCFClient(string remoteAddress)
        {
            this.remoteAddress = remoteAddress;
        }

        public void GetLinksDetailAsync()
        {
            GetLinksDetailAsync(null);
        }

        public void GetLinksDetailAsync(object userState)
        {
            InvokeAsync(service => service.GetLinksDetail(),
                (result, error) => new GetLinksDetailCompletedEventArgs(new object[] { result }, error, false, userState),
                args => OnCompleted(GetLinksDetailCompleted, (GetLinksDetailCompletedEventArgs)args), userState);
        }

        public void ProcessRequestAsync(SLRequest request)
        {
            ProcessRequestAsync(request, null);
        }

        public void ProcessRequestAsync(SLRequest request, object userState)
        {
            InvokeAsync(service => service.ProcessRequest(request),
                (result, error) => new ProcessRequestCompletedEventArgs(new object[] { result }, error, false, userState),
                args => OnCompleted(ProcessRequestCompleted, (ProcessRequestCompletedEventArgs)args), userState);
        }

        void OnCompleted<TArgs>(EventHandler<TArgs> handler, TArgs args) where TArgs : AsyncCompletedEventArgs
        {
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// The operation is created here, on the calling thread; the call runs on the thread pool
        /// and its completion is posted back through the operation.
        /// </summary>
        void InvokeAsync(Func<ILanteTorWCF, SLResponse> call, Func<SLResponse, Exception, AsyncCompletedEventArgs> makeArgs,
            Action<AsyncCompletedEventArgs> raise, object userState)
        {
            AsyncOperation operation = AsyncOperationManager.CreateOperation(userState);
            ThreadPool.QueueUserWorkItem(delegate
            {
                SLResponse result = null;
                Exception error = null;
                try
                {
                    result = Invoke(call);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                operation.PostOperationCompleted(delegate(object args) { raise((AsyncCompletedEventArgs)args); }, makeArgs(result, error));
            });
        }

        SLResponse Invoke(Func<ILanteTorWCF, SLResponse> call)
        {
            ILanteTorWCF channel = GetFactory(remoteAddress).CreateChannel();
            IClientChannel clientChannel = (IClientChannel)channel;
            try
            {
                SLResponse response = call(channel);
                clientChannel.Close();
                return response;
            }
            catch
            {
                clientChannel.Abort();
                throw;
            }
        }

        /// <summary>
        /// One factory per address (building one is costly): SOAP 1.1 over HTTP, or HTTPS for an
        /// https address, with room for large answers.
        /// </summary>
        static ChannelFactory<ILanteTorWCF> GetFactory(string address)
        {
            lock (factories)
            {
                ChannelFactory<ILanteTorWCF> factory;
                if (!factories.TryGetValue(address, out factory))
                {
                    Uri uri = new Uri(address, UriKind.Absolute);
                    BasicHttpBinding binding = new BasicHttpBinding(uri.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                    binding.MaxReceivedMessageSize = int.MaxValue;
                    binding.MaxBufferSize = int.MaxValue;
                    binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
                    factory = new ChannelFactory<ILanteTorWCF>(binding, new EndpointAddress(uri));
                    factories[address] = factory;
                }
                return factory;
            }
        }
    }
}

namespace IxtaVel.Common.LanteTorWCF
{
    public class GetLinksDetailCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly object[] results;

        public GetLinksDetailCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>The answer; throws the call's error if it failed.</summary>
        public SLResponse Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (SLResponse)results[0];
            }
        }
    }

    public class ProcessRequestCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly object[] results;

        public ProcessRequestCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        /// <summary>The answer; throws the call's error if it failed.</summary>
        public SLResponse Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (SLResponse)results[0];
            }
        }
    }
}
