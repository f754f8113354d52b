/*
 * Holds one ticket's summary as plain settable properties with no logic. Display values such as
 * Status, AssetName and ServiceName sit beside identifiers such as StatusId, ServiceId,
 * TicketObjectId and UserId.
 */
using System;

public class cF4SDTicketSummary
{
    public Guid TicketObjectId { get; set; }
    public string Name { get; set; }
    public string ActivityType { get; set; }
    public string Summary { get; set; }
    public string Sid { get; set; }
    public string Status { get; set; }
    public int StatusId { get; set; }
    public string AssetCIName { get; set; }
    public string AssetName {  get; set; }
    public string ServiceName { get; set; }
    public Guid ServiceId { get; set; }
    public bool IsPrimaryAccount { get; set; }
    public Guid UserId { get; set; }
}
