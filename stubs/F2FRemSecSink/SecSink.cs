// STAND-IN: the remoting security sink signed callers in with SSPI (Windows sign-in), which is not to
// be had here. This plain pass-through keeps only the members the code uses: the client sink sends the
// caller's user name and package as its own transport headers, the server sink puts them into
// CallContext "SecurityCallContext" as an IServerSecurity. No authentication takes place.
using System;
using System.IO;
using System.Collections;
using System.Security.Principal;
using System.Threading;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using F2FSSPIImpl;

namespace F2FRemSecSink
{
	/// <summary>Key of the client sink in ChannelServices.GetChannelSinkProperties(proxy).</summary>
	public class SecuritySinkKey
	{
	}

	public class SecSink
	{
		public enum AuthenticationLevel { Call, PacketIntegrity, PacketPrivacy }
		public enum ImpersonationLevel { Identify, Impersonate, Delegate }

		internal const string szHeaderPackage = "F2FSecPackage";
		internal const string szHeaderCaller = "F2FSecCaller";
	}

	public interface IClientSecurity
	{
		Credential.Package SecurityPackage { get; set; }
		string ServerPrincipalName { get; set; }
		SecSink.AuthenticationLevel AuthenticationLevel { get; set; }
		SecSink.ImpersonationLevel ImpersonationLevel { get; set; }
	}

	public interface ILoggingSink
	{
		void EnableLogging(string szLogDirectory);
		void DisableLogging();
	}

	public interface IServerSecurity
	{
		Credential.Package SecurityPackage { get; }
		string CallerName { get; }
	}

	public interface IWindowsAuthentication
	{
		void OnAuthenticate(IIdentity identity, out IPrincipal user);
	}

	//----------------------------------------------------------------
	// Client side
	//----------------------------------------------------------------
	/// <summary>
	/// Builds the client chain: the security sink in front (where the proxy's messages enter, so
	/// that GetChannelSinkProperties finds it first), the binary formatter, the header sink that
	/// adds the caller's name, then the transport.
	/// </summary>
	public class SecurityClientChannelSinkProvider : IClientChannelSinkProvider
	{
		private IClientChannelSinkProvider m_next;

		public SecurityClientChannelSinkProvider(IDictionary properties, ICollection providerData)
		{
		}

		public IClientChannelSinkProvider Next
		{
			get { return m_next; }
			set { m_next = value; }
		}

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			IClientChannelSink transport = m_next.CreateSink(channel, url, remoteChannelData);
			if (transport == null)
				return null;
			SecurityClientChannelSink sink = new SecurityClientChannelSink();
			sink.m_formatter = new BinaryClientFormatterSink(new SecurityHeaderSink(sink, transport));
			return sink;
		}
	}

	public class SecurityClientChannelSink : IMessageSink, IClientChannelSink, IClientSecurity, ILoggingSink
	{
		internal BinaryClientFormatterSink m_formatter;
		private Hashtable m_props = new Hashtable();
		private Credential.Package m_package = Credential.Package.Negotiate;
		private string m_szServerPrincipalName;
		private SecSink.AuthenticationLevel m_authLevel = SecSink.AuthenticationLevel.Call;
		private SecSink.ImpersonationLevel m_impLevel = SecSink.ImpersonationLevel.Impersonate;
		private string m_szLogFile;

		public SecurityClientChannelSink()
		{
			m_props[typeof(SecuritySinkKey)] = this;
		}

		public Credential.Package SecurityPackage { get { return m_package; } set { m_package = value; } }
		public string ServerPrincipalName { get { return m_szServerPrincipalName; } set { m_szServerPrincipalName = value; } }
		public SecSink.AuthenticationLevel AuthenticationLevel { get { return m_authLevel; } set { m_authLevel = value; } }
		public SecSink.ImpersonationLevel ImpersonationLevel { get { return m_impLevel; } set { m_impLevel = value; } }

		public void EnableLogging(string szLogDirectory)
		{
			m_szLogFile = Path.Combine(szLogDirectory, "F2FRemSecSink.log");
		}

		public void DisableLogging()
		{
			m_szLogFile = null;
		}

		internal void AddHeaders(IMessage msg, ITransportHeaders headers)
		{
			headers[SecSink.szHeaderPackage] = m_package.ToString();
			headers[SecSink.szHeaderCaller] = Environment.UserName;
			string szLogFile = m_szLogFile;
			if (szLogFile != null)
			{
				IMethodMessage mm = msg as IMethodMessage;
				File.AppendAllText(szLogFile, DateTime.Now.ToString("s") + " " + Environment.UserName + " " +
					(mm != null ? mm.Uri + " " + mm.MethodName : "") + Environment.NewLine);
			}
		}

		// IMessageSink: the proxy's messages go on to the formatter
		public IMessage SyncProcessMessage(IMessage msg) { return m_formatter.SyncProcessMessage(msg); }
		public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink) { return m_formatter.AsyncProcessMessage(msg, replySink); }
		public IMessageSink NextSink { get { return m_formatter; } }

		// IClientChannelSink
		public IDictionary Properties { get { return m_props; } }
		public IClientChannelSink NextChannelSink { get { return m_formatter; } }

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			m_formatter.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			m_formatter.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}

	/// <summary>After the formatter: adds the caller's name and package as transport headers.</summary>
	internal class SecurityHeaderSink : IClientChannelSink
	{
		private SecurityClientChannelSink m_security;
		private IClientChannelSink m_next;
		private Hashtable m_props = new Hashtable();

		public SecurityHeaderSink(SecurityClientChannelSink security, IClientChannelSink next)
		{
			m_security = security;
			m_next = next;
		}

		public IDictionary Properties { get { return m_props; } }
		public IClientChannelSink NextChannelSink { get { return m_next; } }

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			m_security.AddHeaders(msg, requestHeaders);
			m_next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			m_security.AddHeaders(msg, headers);
			m_next.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return m_next.GetRequestStream(msg, headers);
		}
	}

	//----------------------------------------------------------------
	// Server side
	//----------------------------------------------------------------
	public class SecurityServerChannelSinkProvider : IServerChannelSinkProvider
	{
		private IServerChannelSinkProvider m_next;
		private IWindowsAuthentication m_authHandler;

		/// <summary>The property "authenticationHandler" names a type implementing IWindowsAuthentication.</summary>
		public SecurityServerChannelSinkProvider(IDictionary properties, ICollection providerData)
		{
			string szHandler = properties == null ? null : (string)properties["authenticationHandler"];
			if (szHandler != null && szHandler.Length > 0)
				m_authHandler = (IWindowsAuthentication)Activator.CreateInstance(Type.GetType(szHandler, true));
		}

		public IServerChannelSinkProvider Next
		{
			get { return m_next; }
			set { m_next = value; }
		}

		public void GetChannelData(IChannelDataStore channelData)
		{
			if (m_next != null)
				m_next.GetChannelData(channelData);
		}

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			return new SecurityServerChannelSink(m_next.CreateSink(channel), m_authHandler);
		}
	}

	public class ServerSecurity : IServerSecurity
	{
		private Credential.Package m_package;
		private string m_szCallerName;

		public ServerSecurity(Credential.Package package, string szCallerName)
		{
			m_package = package;
			m_szCallerName = szCallerName;
		}

		public Credential.Package SecurityPackage { get { return m_package; } }
		public string CallerName { get { return m_szCallerName; } }
	}

	public class SecurityServerChannelSink : IServerChannelSink
	{
		private IServerChannelSink m_next;
		private IWindowsAuthentication m_authHandler;
		private Hashtable m_props = new Hashtable();

		public SecurityServerChannelSink(IServerChannelSink next, IWindowsAuthentication authHandler)
		{
			m_next = next;
			m_authHandler = authHandler;
		}

		public IDictionary Properties { get { return m_props; } }
		public IServerChannelSink NextChannelSink { get { return m_next; } }

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg,
			ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg,
			out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			string szCaller = (string)requestHeaders[SecSink.szHeaderCaller];
			string szPackage = (string)requestHeaders[SecSink.szHeaderPackage];
			IPrincipal oldPrincipal = Thread.CurrentPrincipal;

			// A caller without the client sink's headers gets no security context.
			if (szCaller != null && szPackage != null)
			{
				Credential.Package package = (Credential.Package)Enum.Parse(typeof(Credential.Package), szPackage);
				CallContext.SetData("SecurityCallContext", new ServerSecurity(package, szCaller));
				if (m_authHandler != null)
				{
					IPrincipal user;
					m_authHandler.OnAuthenticate(new GenericIdentity(szCaller, szPackage), out user);
					Thread.CurrentPrincipal = user;
				}
			}

			try
			{
				return m_next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream,
					out responseMsg, out responseHeaders, out responseStream);
			}
			finally
			{
				CallContext.FreeNamedDataSlot("SecurityCallContext");
				Thread.CurrentPrincipal = oldPrincipal;
			}
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(msg, headers, stream);
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers)
		{
			return null;
		}
	}
}
