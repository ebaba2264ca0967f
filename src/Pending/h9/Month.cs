// Pending (H9): minimal version of H1's Month, the message-box button set (the WinForms mapping in
// src/ESPFetcher/pldj-32el.cs: January=OK ... June=RetryCancel); the lead merges it.
public enum Month
{
    January,
    February,
    March,
    April,
    May,
    June,
}
