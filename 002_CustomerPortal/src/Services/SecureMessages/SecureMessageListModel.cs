using System.ComponentModel.DataAnnotations;
using CustomerPortal.Data;

namespace CustomerPortal.Services.SecureMessages;

/// <summary>The customer's message list: its rows, whether to show the
/// customer column, and the current time.</summary>
public sealed record SecureMessageListModel(
    IReadOnlyList<MessageRow> Rows,
    bool ShowCustomer,
    DateTimeOffset Now);
