/*
 * Checks DatabaseService against a PostgreSQL server on localhost, using the port, user and
 * password the service itself exposes. TryConnect must succeed with the defaults and report a
 * failure text with a wrong password. DatabaseExists counts a database as present only when its
 * system.adusystem table has a row.
 */
using Installer.Model;
using Installer.Services;
using Npgsql;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Installer.Tests
{
    /// <summary>
    /// Against the local PostgreSQL, whose postgres user has the password DatabaseService uses.
    /// </summary>
    public class DatabaseServiceTests
    {
        private static void Execute(string database, string sql, int? value = null)
        {
            var service = new DatabaseService();
            // Pooling=false closes each connection for real, so no pooled connection stays open on
            // the test database.
            using (var conn = new NpgsqlConnection($"Server=localhost;Port={service.Port};User Id={service.User};Password={service.Password};Database={database};Pooling=false"))
            {
                conn.Open();
                using (var command = new NpgsqlCommand(sql, conn))
                {
                    if (value.HasValue) command.Parameters.AddWithValue("value", value.Value);
                    command.ExecuteNonQuery();
                }
            }
        }

        [Fact]
        public async Task TryConnect_ConnectsWithTheDefaultsOnly()
        {
            Assert.True(await new DatabaseService().TryConnect());

            var descriptions = new List<string>();
            // With a wrong password, TryConnect returns false instead of throwing. Its last status
            // text must be the failure message.
            var wrong = new DatabaseService { Password = "senha-errada" };
            wrong.OnPostgresStatus += (status, description, progress) => descriptions.Add(description);
            Assert.False(await wrong.TryConnect());
            Assert.Equal("Não foi possível conectar", descriptions[descriptions.Count - 1]);
        }

        [Fact]
        public async Task DatabaseExists_WhenItsSystemTableHasRows()
        {
            // FORCE drops the database even while it has connections, so reruns start clean;
            // PostgreSQL only accepts it from version 13 on.
            Execute("postgres", "DROP DATABASE IF EXISTS installer_test_pack WITH (FORCE)");
            Execute("postgres", "CREATE DATABASE installer_test_pack");
            Execute("installer_test_pack", "CREATE SCHEMA system; CREATE TABLE system.adusystem (id int)");
            var service = new DatabaseService();

            // The database exists but its table is empty, so it still counts as absent.
            Assert.False(await service.DatabaseExists("installer_test_pack"));
            Execute("installer_test_pack", "INSERT INTO system.adusystem VALUES (@value)", 1);
            Assert.True(await service.DatabaseExists("installer_test_pack"));
            // A database that does not exist gives false rather than an error.
            Assert.False(await service.DatabaseExists("installer_test_absent"));
        }
    }
}
