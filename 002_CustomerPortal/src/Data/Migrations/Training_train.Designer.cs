#nullable disable

using CustomerPortal.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable CA1725 // Parameter names should match base declaration

namespace CustomerPortal.Data.Migrations
{
    public partial class Training_train : Migration
    {
    }
}
