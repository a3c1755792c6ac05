/*
 * Tests FilterUtils on three tasks: filtering names, renaming names that hold invalid characters,
 * and sorting. xUnit creates a new instance for each test, so each test gets its own temp folder
 * from the field initializer, and Dispose removes it.
 */
using System;
using System.Linq;
using System.IO;
using PribeTix.Model;
using Xunit;

namespace PribeTix.Tests
{
    public class FilterUtilsTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("filter").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void Accepted_names_leave_out_system_files_excluded_prefixes_and_session_files()
        {
            var paths = new[] { "b.pdf", "Thumbs.db", "desktop.ini", "~lock.pdf", ".hidden", "x.SES", "y.idv", "a.jpg" }
                .Select(n => Path.Combine(_dir, n)).ToArray();

            // Only paths are built, no files. The test expects bare names back, in input order,
            // and the argument "~." is expected to drop both the "~" name and the "." name.
            Assert.Equal(new[] { "b.pdf", "a.jpg" }, FilterUtils.FilterAcceptedFileNames(paths, "~."));
        }

        [Fact]
        public void A_name_with_invalid_characters_renames_its_own_file_not_an_excluded_one_that_ends_the_same()
        {
            var paths = new[] { "~a#b.pdf", "a#b.pdf" }.Select(n => Path.Combine(_dir, n)).ToList();
            // Each file holds its own name as its content, so the content of the renamed file
            // shows which file was moved.
            paths.ForEach(f => File.WriteAllText(f, Path.GetFileName(f)));

            Assert.Equal(new[] { "a_b.pdf" }, FilterUtils.RenameFilenameWithInvalidCharacters(paths, new() { "a#b.pdf" }, new DocumentTypeSubfolder()));
            // The excluded "~a#b.pdf" ends in the same text but must stay where it is.
            Assert.True(File.Exists(paths[0]));
            // The code joins with a backslash; on Linux that is part of the name, beside the folder.
            string renamed = _dir + @"\a_b.pdf";
            Assert.Equal("a#b.pdf", File.ReadAllText(renamed));
            // Deleted here because on Linux the renamed file lies beside _dir, where Dispose does
            // not reach it.
            File.Delete(renamed);
        }

        [Fact]
        public void Package_files_sort_by_write_time_or_keep_their_order()
        {
            var names = new[] { "c.pdf", "a.pdf", "b.pdf" };
            var start = new DateTime(2024, 1, 1, 8, 0, 0);
            File.WriteAllText(Path.Combine(_dir, "a.pdf"), "a");
            File.SetLastWriteTime(Path.Combine(_dir, "a.pdf"), start.AddMinutes(2));
            File.WriteAllText(Path.Combine(_dir, "b.pdf"), "b");
            File.SetLastWriteTime(Path.Combine(_dir, "b.pdf"), start);
            File.WriteAllText(Path.Combine(_dir, "c.pdf"), "c");
            File.SetLastWriteTime(Path.Combine(_dir, "c.pdf"), start.AddMinutes(1));

            // The write times are b at 8:00, c at 8:01 and a at 8:02, so SortDate gives b, c, a.
            // Neither the input order c, a, b nor name order a, b, c gives that result.
            Assert.Equal(new[] { "b.pdf", "c.pdf", "a.pdf" }, FilterUtils.SortFileNames(names, ClientFolder.PackageModeEnum.SortDate, _dir));
            // With None, the same array instance comes back, not a copy.
            Assert.Same(names, FilterUtils.SortFileNames(names, ClientFolder.PackageModeEnum.None, _dir));
        }
    }
}
