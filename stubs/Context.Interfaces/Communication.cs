// Stands in for the host framework's communication interfaces (Context.Interfaces.Communication);
// the message classes are in the Communication folder.
using System;

namespace Context.Interfaces.Communication
{
	public delegate void MessageEventHandler(ICommunicationChannel channel, string address);

	public interface ICommunicationChannel : IDisposable
	{
		string ID { get; }
		string Name { get; }
		string Prefix { get; }
		bool CanListen { get; }
		bool HasData { get; }
		bool IsConnected { get; }
		string LastErrorMessage { get; }
		event EventHandler<ProgressEventArgs> Progress;
		event EventHandler<CommunicationErrorEventArgs> Error;
		string[] Listen();
		void StopListen();
		object Receive(string address);
		bool Send(object message, string address);
		void Reset();
	}

	public interface ICommunicationManager
	{
		bool Active { get; set; }
		void RegisterChannel(ICommunicationChannel channel);
		void UnregisterChannel(ICommunicationChannel channel);
		ICommunicationChannel[] ListCommunicationChannels();
		ICommunicationChannel GetChannel(string channelId);
		event MessageEventHandler OnMessage;
	}

	public interface ICommunicationHub : IDisposable
	{
		void Queue(ICommunicationChannel channel, string address);
	}
}
