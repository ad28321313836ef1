/*
 * Lists the states a download can be in, including blocked.
 */
namespace QuateLor.Core;
public enum DownloadStatus { Pending, InProgress, Completed, Cancelled, Failed, Blocked }
