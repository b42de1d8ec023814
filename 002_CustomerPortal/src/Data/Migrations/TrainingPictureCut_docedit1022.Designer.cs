using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CustomerPortal.Data.Migrations
{
    /// <inheritdoc />
    public partial class TrainingPictureCut_docedit1022 : Migration
    {
    }
}
