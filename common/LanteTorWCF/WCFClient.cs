/*
 * Calls the service on a pool thread and raises the matching Completed event back on the caller's
 * thread through an AsyncOperation. InvokeAsync takes a channel from a factory cached per address
 * in a static dictionary shared by all instances, then makes the call and closes the channel, or
 * aborts it on failure. It posts either the answer or the exception; reading Result on the event
 * args rethrows the exception.
 */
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
    /// The LanteTorWCF proxy as a Silverlight service reference: XxxCompleted comes through an AsyncOperation, so the
    /// calling (UI) thread's context counts the call as outstanding until then.
    /// </summary>
    public class WCFClient
    {
        /// <summary>
        /// Shared by every instance and thread, and read or written only under the lock in
        /// GetFactory.
        /// </summary>
        static readonly Dictionary<string, ChannelFactory<ILanteTorWCF>> factories = new Dictionary<string, ChannelFactory<ILanteTorWCF>>();

        /// <summary>
        /// Fixed when the instance is built: BASE/Services/LanteTorWCF.svc.
        /// </summary>
        readonly string remoteAddress = CommonMethods.GetBaseUri() + "/Services/LanteTorWCF.svc";

        public event EventHandler<GetLinksDetailCompletedEventArgs> GetLinksDetailCompleted;
        public event EventHandler<ProcessRequestCompletedEventArgs> ProcessRequestCompleted;

        public void GetLinksDetailAsync()
        {
            InvokeAsync(service => service.GetLinksDetail(),
                (result, error) => GetLinksDetailCompleted?.Invoke(this, new GetLinksDetailCompletedEventArgs(result, error)));
        }

        public void ProcessRequestAsync(SLRequest request)
        {
            InvokeAsync(service => service.ProcessRequest(request),
                (result, error) => ProcessRequestCompleted?.Invoke(this, new ProcessRequestCompletedEventArgs(result, error)));
        }

        void InvokeAsync(Func<ILanteTorWCF, SLResponse> call, Action<SLResponse, Exception> raise)
        {
            // Created on the calling thread so that it captures that thread's context;
            // PostOperationCompleted later runs raise there.
            AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
            ThreadPool.QueueUserWorkItem(delegate
            {
                SLResponse result = null;
                Exception error = null;
                IClientChannel channel = null;
                try
                {
                    // A new channel is made per call, while the factory is reused.
                    channel = (IClientChannel)GetFactory(remoteAddress).CreateChannel();
                    result = call((ILanteTorWCF)channel);
                    // Closed only after a successful call; on any exception the channel is aborted
                    // instead, because closing a faulted channel can throw.
                    channel.Close();
                }
                catch (Exception ex)
                {
                    // The result stays null, and the error reaches the handler through the event
                    // args.
                    error = ex;
                    if (channel != null)
                        channel.Abort();
                }
                // Reached on success and on failure alike, so every call gets exactly one
                // completion.
                operation.PostOperationCompleted(delegate { raise(result, error); }, null);
            });
        }

        /// <summary>One factory per address (building one is costly).</summary>
        static ChannelFactory<ILanteTorWCF> GetFactory(string address)
        {
            lock (factories)
            {
                ChannelFactory<ILanteTorWCF> factory;
                // The first call for an address builds and stores its factory, and later calls
                // reuse it.
                if (!factories.TryGetValue(address, out factory))
                {
                    Uri uri = new Uri(address, UriKind.Absolute);
                    // Transport security for an https address; for any other scheme, none.
                    BasicHttpBinding binding = new BasicHttpBinding(uri.Scheme == Uri.UriSchemeHttps ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                    // The default limit of 65536 bytes would refuse large data sets.
                    binding.MaxReceivedMessageSize = int.MaxValue;
                    // In buffered transfer the buffer size must equal MaxReceivedMessageSize.
                    binding.MaxBufferSize = int.MaxValue;
                    binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
                    factories[address] = factory = new ChannelFactory<ILanteTorWCF>(binding, new EndpointAddress(uri));
                }
                return factory;
            }
        }
    }
}

namespace IxtaVel.Common.LanteTorWCF
{
    /// <summary>A call's completion: Result is the answer and throws the call's error if it failed.</summary>
    public class ResponseCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly SLResponse result;

        /// <summary>
        /// Never cancelled, and no user state.
        /// </summary>
        public ResponseCompletedEventArgs(SLResponse result, Exception error)
            : base(error, false, null)
        {
            this.result = result;
        }

        public SLResponse Result
        {
            get
            {
                // Throws a TargetInvocationException that wraps Error when the call failed.
                RaiseExceptionIfNecessary();
                return result;
            }
        }
    }

    public class GetLinksDetailCompletedEventArgs : ResponseCompletedEventArgs
    {
        public GetLinksDetailCompletedEventArgs(SLResponse result, Exception error)
            : base(result, error)
        {
        }
    }

    public class ProcessRequestCompletedEventArgs : ResponseCompletedEventArgs
    {
        public ProcessRequestCompletedEventArgs(SLResponse result, Exception error)
            : base(result, error)
        {
        }
    }
}
