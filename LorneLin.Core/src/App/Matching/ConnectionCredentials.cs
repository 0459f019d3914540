/*
 * Groups a Dns value, a username and a password into one record with value equality.
 */
namespace App.Matching;

internal sealed record ConnectionCredentials(string Dns, string Username, string Password);
