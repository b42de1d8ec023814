/*
 * EF Core model snapshot class for the migrations, deriving from ModelSnapshot, with nullable
 * warnings turned off.
 */
using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CustomerPortal.Data.Migrations;

internal partial class AppDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// Parameterless constructor with an empty body; it sets nothing up.
    /// </summary>
    public AppDbContextModelSnapshot()
    {
    }
}
