/*
 * Holds one row's two strings, Email and Sent; as a record, rows compare by value.
 */
namespace LanroZa.App.Views;

public sealed record ShareRecipientRow(string Email, string Sent);
