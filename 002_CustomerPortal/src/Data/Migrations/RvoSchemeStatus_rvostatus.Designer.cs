#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using NodaTime;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    public partial class RvoSchemeStatus_rvostatus : Migration
    {
    }
}
