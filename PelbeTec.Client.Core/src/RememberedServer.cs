/*
 * Holds a server's host, port and name as a record, so two entries with equal values compare
 * equal.
 */
namespace PelbeTec.Client.Core;

public sealed record RememberedServer(string Host, int Port, string Name);
