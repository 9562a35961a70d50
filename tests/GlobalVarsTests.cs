/*
 * Checks that what GlobalVars saves in its data folder is read back after Help.Restart, which sets
 * persistentDataPath and destroys the singleton so the next Instance loads anew. This covers the
 * employee list and clock queue, the settings with their logo, an old register.dat taken into the
 * settings, and data saved under another _save_version being deleted.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

public class GlobalVarsTests
{
    [Fact]
    public void EmployeesAndClockQueueSurviveARestart()
    {
        string dir = Help.TempDir();
        GlobalVars g = Help.Restart(dir);
        g.AddEmployee(new GlobalVars.EmployeeDataBase { empId = 7, fullName = "Ann", empCode = 1234 });
        g.AddEmployee(new GlobalVars.EmployeeDataBase { empId = 9, fullName = "Bob", empCode = 55 });
        // Adding empId 7 again replaces the first entry. The list ends with two employees, the
        // name "Ann B", and code 1234 no longer found.
        g.AddEmployee(new GlobalVars.EmployeeDataBase { empId = 7, fullName = "Ann B", empCode = 4321 });
        g.AddEmployee(new GlobalVars.EmployeeDataBase { empId = 3, fullName = "Cid" });
        g.RemoveEmployee(3);
        g.saveEmployeeDB();
        // The queue is never saved explicitly here, yet loadClockData finds it after the restart.
        g.AddClockData("7-1,100");
        g.AddClockData("9-2,200");

        g = Help.Restart(dir);
        Assert.True(g.loadEmployeeDB());
        Assert.True(g.loadClockData());
        Assert.Equal(2, g.employeeDB.Count);
        Assert.Equal("Ann B", g.employeeDB[g.ReturnEmployeeIndex(7)].fullName);
        // Bob's index is 1, so the replaced Ann keeps index 0.
        Assert.Equal(1, g.ReturnEmployeeIndexByCode(55));
        Assert.Equal(-1, g.ReturnEmployeeIndexByCode(1234));
        Assert.Equal(-1, g.ReturnEmployeeIndex(3));

        // The queue is read newest first. RemoveClockData drops that entry, clock.dat remains
        // while entries are left, and the file is deleted with the last one. FetchClockData then
        // returns null.
        Assert.Equal("9-2,200", g.FetchClockData());
        g.RemoveClockData();
        Assert.Equal("7-1,100", g.FetchClockData());
        Assert.True(File.Exists(g.gamePath + "clock.dat"));
        g.RemoveClockData();
        Assert.Null(g.FetchClockData());
        Assert.False(File.Exists(g.gamePath + "clock.dat"));
    }

    [Fact]
    public void SettingsAndLogoSurviveARestart()
    {
        string dir = Help.TempDir();
        GlobalVars g = Help.Restart(dir);
        g.persist.company = 42;
        g.persist.registrationId = "REG-1";
        g.persist.type = "admin";
        g.persist.isHorizonalFlip = false;
        // The logo bytes are saved with the settings, and a later save replaces them, as the end
        // of the test shows.
        g.savePersistData(new byte[] { 1, 2, 3 });

        g = Help.Restart(dir);
        Assert.True(g.persist.isLoaded);
        Assert.Equal(42, g.persist.company);
        Assert.Equal("REG-1", g.persist.registrationId);
        // The flip setting read back from the settings also sets GlobalVars.isHorizonalFlip.
        Assert.False(g.isHorizonalFlip);
        Assert.True(g.persist.isLogoLoad);
        Assert.Equal(new byte[] { 1, 2, 3 }, g.LoadLogoData());

        g.savePersistData(new byte[] { 4 });
        Assert.Equal(new byte[] { 4 }, g.LoadLogoData());
    }

    [Fact]
    public void TheJobListGrowsWhenTheServerHasMoreJobs()
    {
        GlobalVars g = Help.Restart(Help.TempDir());
        g.createJobMemory(2);
        // Asking for more jobs than before grows the list to 3 and fills the new slot.
        g.createJobMemory(3);
        Assert.Equal(3, g.listOfJobCount);
        Assert.NotNull(g.listOfJobsObj[2]);
    }

    [Fact]
    public void OldRegisterFileIsTakenIntoTheSettings()
    {
        string dir = Help.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        // register.dat is written with BinaryFormatter before the first Instance exists, and all
        // six fields end up in persist.
        using (FileStream fs = File.Create(Path.Combine(dir, "data", "register.dat")))
            new BinaryFormatter().Serialize(fs, new GlobalVars.RegisterClass { guid = "G", registrationId = "R", type = "admin", company = 5, device = 6, dealerName = "acme" });

        GlobalVars g = Help.Restart(dir);
        Assert.True(g.persist.isLoaded);
        Assert.Equal(("G", "R", "admin", 5, 6, "acme"), (g.persist.guid, g.persist.registrationId, g.persist.type, g.persist.company, g.persist.device, g.persist.dealerName));
    }

    [Fact]
    public void SettingsOfAnotherSaveVersionAreThrownAwayWithTheData()
    {
        string dir = Help.TempDir();
        GlobalVars g = Help.Restart(dir);
        g.persist.company = 42;
        g.savePersistData(null, false);
        g.saveEmployeeDB();
        g.AddClockData("1-1,1");
        int saved = GlobalVars._save_version;
        // The static version is changed only for the restart and put back in finally, so a failure
        // cannot leave other tests with the wrong value.
        GlobalVars._save_version = saved + 1;
        try
        {
            g = Help.Restart(dir);
        }
        finally
        {
            GlobalVars._save_version = saved;
        }
        // Under the other version nothing is loaded, company stays 0, and all three saved files
        // are deleted.
        Assert.False(g.persist.isLoaded);
        Assert.Equal(0, g.persist.company);
        foreach (string f in new[] { "persist.dat", "employ.dat", "clock.dat" })
            Assert.False(File.Exists(g.gamePath + f));
    }
}
