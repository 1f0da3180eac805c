/*
 * Builds a small SQLite file by hand with sources, materials and standard profiles, then checks
 * the verified readers and the project standard resolver against it. The rows differ in source
 * URL, verified date, source_bound flag and effective dates, so each reader's filtering shows in
 * what it returns.
 */
using GalbeTor.Database;
using Microsoft.Data.Sqlite;

namespace GalbeTor.Tests.Database;

public class VerifiedCatalogTests
{
    [Fact]
    public void VerifiedGradesAndProfilesAreReadFromTheGivenFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        // Pooling=False makes disposing the connection release the file before the readers open
        // it.
        using (var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
CREATE TABLE sources(id, publisher, title, edition, url, verified_utc);
CREATE TABLE materials(id, designation, source_id, designation_kind, source_bound);
CREATE TABLE standard_profiles(id, jurisdiction, standard_code, edition, national_annex, annex_reference,
    standard_source_id, adoption_source_id, effective_from, effective_to);
INSERT INTO sources VALUES('s1','CEN','EN 10080','2005','https://example.org/en10080','2024-01-01'),
    ('s2','Nobody','Notes','1','not a url','2024-01-01'),('s3','CEN','Draft','2025','https://example.org/draft',NULL);
INSERT INTO materials VALUES('m1','B500B','s1','SteelGrade',1),('m2','B500C','s2','SteelGrade',1),
    ('m3','C30/37','s1','ConcreteClass',1),('m4','B450C','s1','SteelGrade',0),('m5','B600A','s3','SteelGrade',1);
INSERT INTO standard_profiles VALUES('ec2-2004','DE','EN 1992-1-1','2004','DE NA',NULL,'s1','s1','2010-07-01','2025-12-31'),
    ('ec2-2023','DE','EN 1992-1-1','2023','DE NA',NULL,'s1','s1','2026-01-01',NULL),
    ('other','DE','EN 1992-1-2','2004',NULL,NULL,'s1','s2',NULL,NULL);
""";
            command.ExecuteNonQuery();
        }

        var reader = new VerifiedCatalogReader(path);
        // Of the steel grades only m1 returns; the others have a source whose url is "not a url",
        // a source_bound of 0, or a source with no verified_utc.
        Assert.Equal(["B500B"], reader.SteelGrades().Select(e => e.Designation));
        Assert.Equal("CEN", reader.ConcreteClasses().Single().Publisher);
        var profiles = new VerifiedStandardProfiles(path);
        // The EN 1992-1-2 profile, whose adoption source is s2, is left out of the history.
        Assert.Equal(["ec2-2004", "ec2-2023"], profiles.ForJurisdictionHistory("DE").Select(p => p.ProfileId).Order());
        var resolver = new ProjectStandardResolver(path);
        // 2026-01-01 is the first day of ec2-2023; resolving it one day earlier throws.
        Assert.Equal("2023", resolver.Resolve("DE", "ec2-2023", new DateOnly(2026, 1, 1)).Edition);
        Assert.Throws<InvalidOperationException>(() => resolver.Resolve("DE", "ec2-2023", new DateOnly(2025, 12, 31)));
    }
}
