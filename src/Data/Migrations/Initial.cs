using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WaCrm.Api.Data;

#nullable disable

namespace WaCrm.Api.Data.Migrations;

public partial class Initial : Migration
{
}
