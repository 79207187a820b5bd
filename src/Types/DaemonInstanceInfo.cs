/*
 * Mutable runtime record of one daemon instance, shared by the daemon, its virtual host and the
 * daemon domain. CurrentMessage keeps a rolling, timestamped log of the last three messages under
 * a lock. CurrentErrorMessage timestamps an error and also pushes it to the domain's error
 * container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Daemon.Containers;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Interfaces;

namespace Briraria.Platform.Daemon.Types;

public class DaemonInstanceInfo
{
	private string _currentMessage;
	private const int _messagesCapacity = 3;
	private string _currentErrorMessage;
	public string GUID { get; set; }
	public IVirtualHost VirtHost { get; set; }
	public IDaemon Instance { get; set; }
	public DaemonState DaemonState { get; set; }

	public string CurrentMessage
	{
		get => _currentMessage;

		set
		{
			// Null or empty values are ignored, so the message log can't be cleared through this
			// setter.
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			
			lock (_queueLock)
			{
				// At capacity the oldest entry is dropped first. For example, after a fourth
				// message, entries two to four remain, each with a bullet and the date in "G"
				// format, joined by newlines.
				if (_messagesQueue.Count == _messagesCapacity)
				{
					_messagesQueue.Dequeue();
				}

				_messagesQueue.Enqueue("• " + DateTime.Now.ToString("G") + " " + value);
				_currentMessage = string.Join(Environment.NewLine, _messagesQueue);
			}
		}
	}

	public string CurrentErrorMessage
	{
		get => _currentErrorMessage;

		set
		{
			// Null or empty clears the text to "" and records nothing.
			if (string.IsNullOrEmpty(value))
			{
				_currentErrorMessage = "";
				return;
			}

			var curDate = DateTime.Now;
			_currentErrorMessage = curDate.ToString("G") + " " + value;
			
			// Needs VirtHost and VirtualInstance to be set, and blocks on GetCurrentUserId. The
			// instance name is filled only for Cooperative multi-instance daemons.
			BaseErrorContainer errorContainer = VirtHost.DaemonsDomain.DaemonErrorContainer;
			errorContainer.AddError(new ErrorsContainerModel
			{
				Message = _currentErrorMessage,
				VirtHostId = VirtHost.Id,
				VirtHostName = VirtHost.Name,
				HostName = VirtHost.DaemonsDomain.Config.HostName,
				UserId = VirtHost.GetCurrentUserId().Result,
				DaemonName = VirtualInstance.Info.Name,
				DaemonGroup = VirtualInstance.Info.Group,
				ErrorDate = curDate,
				InstanceName = VirtualInstance.Info.MultiInstance == MultiInstanceType.Cooperative ? VirtualInstance.ConfigProfile : string.Empty,
			});
		}
	}
	
	public DateTime? NextLaunchDate { get; set; }
	public DateTime? LastLaunchDate { get; set; }
	public VirtualInstance VirtualInstance { get; set; }
	
	/// <summary>
	/// Принадлежит другому демону.
	/// </summary>
	public DaemonInstanceInfo Parent { get; set; }

	/// <summary>
	/// Время создания экземпляра демона
	/// </summary>
	public DateTime CreationDate { get; set; } = DateTime.Now;

	private Queue<string> _messagesQueue = new Queue<string>(_messagesCapacity);
	private readonly object _queueLock = new object();
}
