using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Core.DataAccess.Model;
using Core.Framework;
using Dapper;
using DotNetty.IQueue;
using DotNetty.IQueue.Rabbit;
using Local.Implement;
using Local.Interface;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using Silo.SocketService;
using Xunit;

/// <summary>
/// The test's database: SQLite files, with [cloud] attached, in the folder the program runs in.
/// </summary>
public class SqliteFactory : IDBFactory
{
    /// <summary>
    /// File base name: the default main gives main.db with main-cloud.db attached.
    /// </summary>
    private readonly string name;

    public SqliteFactory(string name = "main")
    {
        this.name = name;
    }

    // Always opened: [cloud] can only be attached to an open connection.
    public IDbConnection Create(bool isOpen)
    {
        // With pooling off, each Create gets a new connection, so the ATTACH below runs once on
        // it.
        var connection = new SqliteConnection("Data Source=" + name + ".db;Pooling=False");
        connection.Open();
        // Attached as cloud, so SQL written for SQL Server's [cloud].[NodePackage] finds the
        // table. Both file names are relative to the current folder.
        connection.Execute("ATTACH DATABASE '" + name + "-cloud.db' AS cloud");
        return connection;
    }
}

/// <summary>
/// Joins the services as Program.Run does, with SQLite in place of SQL Server, in a new folder.
/// </summary>
public class ProgramFixture
{
    public ProgramFixture()
    {
        // Moves the whole process into a new empty folder, so database files, pkgs and
        // node_modules start fresh and every relative path in the tests lands there.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("socketservice").FullName);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "FunctionFormatTemplate.js"), "FunctionFormatTemplate.js");
        var db = new SqliteFactory();
        CreateTables(db);
        using (var conn = db.Create(true))
        {
            // One seeded script, which the RegConsumer test expects to find written out at
            // startup.
            conn.Execute("INSERT INTO cloud.[Function] VALUES ('./CloudFunctions/Global', 'var shared = 1;')");
        }
        // Everything must be registered before the first GetService, since the provider is built
        // from this collection only once.
        var services = ProviderOfServices.GetServiceCollection();
        services.AddSingleton<IDBFactory>(db);
        services.AddSingleton<INodeInstallPackage, NodeInstallPackage>();
        RabbitAppSetting.LoadSelection(services, "RabbitMQ");
        // Transient: each resolve gets its own RabbitConsumer, and so its own broker connection.
        services.AddTransient<IConsumer, RabbitConsumer>();
        services.AddSingleton<InstallPackageTimerJob>();
        services.AddSingleton<RegConsumer>();
        services.AddSingleton<NodePackageHelper>();
        services.AddNodeServices();
        // Builds the provider now, so later registrations into the collection would have no
        // effect.
        ProviderOfServices.GetService<NodePackageHelper>();
    }

    public static void CreateTables(IDBFactory db)
    {
        using (var conn = db.Create(true))
        {
            conn.Execute("CREATE TABLE cloud.[Function] (modulePath TEXT, scriptContent TEXT)");
            // state starts at 0, which is read as not yet handled; installs set it to 1 or -1.
            conn.Execute("CREATE TABLE cloud.NodePackage (id INTEGER PRIMARY KEY, packageName TEXT, drName TEXT, version TEXT, state INTEGER NOT NULL DEFAULT 0)");
        }
    }

    public int State(int id)
    {
        using (var conn = new SqliteFactory().Create(true))
        {
            return conn.ExecuteScalar<int>("SELECT state FROM cloud.NodePackage WHERE id = @id", new { id });
        }
    }

    public void Insert(int id, string packageName, string drName)
    {
        using (var conn = new SqliteFactory().Create(true))
        {
            conn.Execute("INSERT INTO cloud.NodePackage (id, packageName, drName) VALUES (@id, @packageName, @drName)", new { id, packageName, drName });
        }
    }

    public static void WaitFor(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(90))
        {
            Thread.Sleep(200);
        }
        // Asked once more so that a condition met right at the 90-second deadline still passes.
        Assert.True(done());
    }
}

public class JobTests : IClassFixture<ProgramFixture>
{
    private readonly ProgramFixture fixture;

    public JobTests(ProgramFixture fixture)
    {
        this.fixture = fixture;
    }

    [Fact]
    public void StartWithSwitchesPrintsEachValueAndStops()
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Directory.GetCurrentDirectory() };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SocketService.dll"));
        // Each switch is -name:value. For example, -serviceId:svc@30001,11112 is expected to print
        // ServiceId svc, GatewayPort 30001 and SiloPort 11112.
        foreach (var arg in new[] { "-rabbit:127.0.0.1,5672@guest,rabbitpwd", "-redis:127.0.0.1:6379", "-debug:yes", "-advertisedip:127.0.0.1", "-clusterid:c1", "-serviceId:svc@30001,11112", "-dashboard:8081@admin,dashpwd" })
        {
            info.ArgumentList.Add(arg);
        }
        using (var process = Process.Start(info))
        {
            // stop is sent first, and ReadToEnd returns only once the program closes its output.
            process.StandardInput.WriteLine("stop");
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            // -debug:yes is expected to print IsDebug False, and both passwords as ******.
            foreach (var line in new[] { "RabbitMQ:HostName - 127.0.0.1", "RabbitMQ:Port - 5672", "RabbitMQ:UserName - guest", "RabbitMQ:Password - ******", "ConnectionStrings:Redis - 127.0.0.1:6379", "Function:IsDebug - False", "Cluster:advertisedIP - 127.0.0.1", "Cluster:ClusterId - c1", "Orleans:ServiceId - svc", "Orleans:SiloPort - 11112", "Orleans:GatewayPort - 30001", "UseDashboard:Port - 8081", "UseDashboard:Username - admin", "UseDashboard:Password - ******" })
            {
                Assert.Contains(line, output);
            }
            Assert.DoesNotContain("rabbitpwd", output);
            Assert.DoesNotContain("dashpwd", output);
        }
    }

    [Fact]
    public void PackageCheckInstallsMarksAndQueuesForTheRetryJob()
    {
        Directory.CreateDirectory("pkgs/alpha");
        File.WriteAllText("pkgs/alpha/package.json", "{\"name\":\"alpha\",\"version\":\"1.0.0\"}");
        fixture.Insert(1, "./pkgs/alpha", "alpha");
        // A path with a shell separator is expected to be marked -1 without running, so no pwned
        // file appears and nothing is queued.
        fixture.Insert(2, "./pkgs/x;touch pwned", "unsafe");
        // No pkgs/beta folder exists yet, so this install fails.
        fixture.Insert(3, "./pkgs/beta", "beta");
        // Already queued by an earlier failed install: a new failure still marks it and queues its command.
        NodePackageHelper.ReInstallNodeCommandList[3] = "npm i ./pkgs/old-beta";
        ProviderOfServices.GetService<NodePackageHelper>().CheckNotInstallPackage();
        // Waits for rows 1 and 3 to leave state 0; row 2 is expected to be settled by then.
        ProgramFixture.WaitFor(() => fixture.State(1) != 0 && fixture.State(3) != 0);
        Assert.Equal(1, fixture.State(1));
        Assert.True(Directory.Exists("node_modules/alpha"));
        Assert.Equal(-1, fixture.State(2));
        Assert.False(File.Exists("pwned"));
        Assert.Equal(-1, fixture.State(3));
        // The older queued command is replaced by one built from the row's packageName.
        Assert.Equal("npm i ./pkgs/beta", NodePackageHelper.ReInstallNodeCommandList[3]);
        Assert.False(NodePackageHelper.ReInstallNodeCommandList.ContainsKey(2));

        // The retry job runs the queue again: once the package can be found it is installed and unqueued.
        Directory.CreateDirectory("pkgs/beta");
        File.WriteAllText("pkgs/beta/package.json", "{\"name\":\"beta\",\"version\":\"1.0.0\"}");
        // Runs the retry job directly, without a Quartz context.
        ProviderOfServices.GetService<InstallPackageTimerJob>().Execute(null);
        ProgramFixture.WaitFor(() => fixture.State(3) == 1 && !NodePackageHelper.ReInstallNodeCommandList.ContainsKey(3));
        Assert.True(Directory.Exists("node_modules/beta"));
    }

    [Fact]
    public void ConsumersBuildDeleteScriptsAndInstallPackages()
    {
        // RegConsumer's constructor has written every script that [cloud].[Function] holds.
        Assert.Equal("var shared = 1;", File.ReadAllText("CloudFunctions/Global.js"));
        // Global's module copy is expected to equal its source unchanged, as AppSetting's is
        // below, while hello's module is wrapped into a callable function.
        Assert.Equal("var shared = 1;", File.ReadAllText("CloudFunctions/Global_module.js"));

        // An unsafe name, so that a package check run after this test marks it without reaching the shell.
        fixture.Insert(4, "./pkgs/x;", "gamma");
        var factory = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" };
        using (var connection = factory.CreateConnection())
        using (var channel = connection.CreateModel())
        {
            // Publishes to the fanout exchange named by the topic, which the program's consumers
            // must already have declared. The routing key is the message key that RabbitConsumer
            // hands on.
            Action<string, string, string> publish = (topic, key, value) => channel.BasicPublish(topic, key, null, Encoding.UTF8.GetBytes(value));
            publish("scriptbudiler", "./CloudFunctions/hello", "return args[0] + 1;");
            publish("scriptbudiler", "./CloudFunctions/AppSetting", "module.exports = { name: 'app' };");
            // For installpackage, the key is the package id and the value is the command to run.
            publish("installpackage", "4", "echo installed > installed.txt");
            // A failed install whose id is already queued for retry is still marked failed and queued again.
            fixture.Insert(5, "./pkgs/x;", "delta");
            NodePackageHelper.ReInstallNodeCommandList[5] = "echo old error";
            // Output of error is expected to count as a failed install.
            publish("installpackage", "5", "echo error");
            // Waits for both scripts to be built and both installs to be marked.
            ProgramFixture.WaitFor(() => File.Exists("CloudFunctions/hello_module.js") && File.Exists("CloudFunctions/AppSetting_module.js") && fixture.State(4) == 1 && fixture.State(5) == -1);
            Assert.Equal("return args[0] + 1;", File.ReadAllText("CloudFunctions/hello.js"));
            Assert.Equal("module.exports = { name: 'app' };", File.ReadAllText("CloudFunctions/AppSetting_module.js"));
            Assert.True(File.Exists("installed.txt"));
            Assert.Equal("echo error", NodePackageHelper.ReInstallNodeCommandList[5]);

            // The formatted module runs the source with args in scope and reports through the callback.
            var node = Process.Start(new ProcessStartInfo("node", "-e \"require('./CloudFunctions/hello_module.js')((e, r) => console.log(r), 41)\"") { RedirectStandardOutput = true });
            Assert.Equal("42", node.StandardOutput.ReadToEnd().Trim());

            // An empty value with the script's path as key deletes both of its files.
            publish("scriptdelete", "./CloudFunctions/hello", "");
            ProgramFixture.WaitFor(() => !File.Exists("CloudFunctions/hello.js") && !File.Exists("CloudFunctions/hello_module.js"));
        }
    }

    [Fact]
    public void NodePackageListCountsAllRowsAndPagesInSortOrder()
    {
        // Uses its own paging.db and paging-cloud.db, so the fixture's rows don't change the
        // count.
        var db = new SqliteFactory("paging");
        ProgramFixture.CreateTables(db);
        using (var conn = db.Create(true))
        {
            conn.Execute("INSERT INTO cloud.NodePackage (id, packageName, drName) VALUES (1, 'c', 'c'), (2, 'a', 'a'), (3, 'b', 'b')");
        }
        // drName descending orders c (id 1), b (id 3), a (id 2). Page 2 of size 1 skips one row
        // and keeps id 3.
        var page = new NodeInstallPackage(db).GetNodePackageList(new Pagination { page = 2, rows = 1, sidx = "drName", sord = "desc" }).Data;
        Assert.Equal(3, page.records);
        Assert.Equal(3, Assert.Single((List<NodePackage>)page.Data).id);
    }

    [Fact]
    public void TypedSettingThrowsWhenMissingOrNotConvertible()
    {
        // For a missing key, the IsExist check throws before any conversion.
        Assert.Throws<KeyNotFoundException>(() => AppSetting.GetValue<int>("Orleans:NoSuchPort"));
        AppSetting.SetValue("Orleans:NotAPort", "abc");
        // SetValue makes the key exist in memory, so the failure now comes from converting abc to
        // int.
        Assert.Throws<InvalidOperationException>(() => AppSetting.GetValue<int>("Orleans:NotAPort"));
    }
}
