/*
 * Plain data holder pairing a ticket queue's display name with its GUID.
 */
using System;

namespace LORDALIX.FASD.Base
{
	public class cApiM42TicketQueueInfo
	{
		public string QueueName { get; set; }
		public Guid QueueID { get; set; }
	}
}
