using System.Net.NetworkInformation;
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;

namespace CustomerPortal.Services.Recognition;

/// <summary>One line of the setup check.</summary>
public sealed record SetupCheckLine(string Name, string State, string Detail);
