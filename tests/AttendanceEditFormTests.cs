/*
 * Runs AttendanceEditForm against a fresh SQLite file for each test instance: the constructor
 * builds the schema and seed rows, and Dispose deletes the file. Run opens the dialog modally and
 * feeds it scripted steps from a timer. A second timer closes every other open form and records
 * its caption in the shared captions list, which the tests then check. Row reads a record back as
 * one pipe-joined string, so a whole row is compared in one assertion. The control lookups find
 * controls by type, so they rely on the dialog having one ComboBox, one CheckBox and pickers in a
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApp1.Tests
{
    public class AttendanceEditFormTests : IDisposable
    {
        /// <summary>
        /// The Guid name gives each instance its own database; xUnit makes a new instance per test,
        /// so tests never see each other's rows.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        /// <summary>
        /// Accumulates across every Run in one test, so later assertions see the boxes from all
        /// earlier runs as well.
        /// </summary>
        private readonly List<string> captions = new List<string>();

        public AttendanceEditFormTests()
        {
            Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            // Employees 2 and 3 share a surname to test sort order, and row 2 has a NULL departure
            // to test the unchecked departure case.
            Execute("INSERT INTO Employees VALUES (1, 'Петров', 'Пётр', NULL), (2, 'Иванов', 'Иван', 'Иванович'), (3, 'Иванов', 'Алексей', NULL);"
                + "INSERT INTO Attendance VALUES (1, 1, '2024-03-05 09:30:00', '2024-03-05 18:00:00'), (2, 2, '2024-03-06 08:00:00', NULL);");
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        private void Execute(string sql)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                // The seed and one damage string put several statements in a single call.
                new SQLiteCommand(sql, connection).ExecuteNonQuery();
            }
        }

        private string Row(int attendanceId)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                // COALESCE is needed because a NULL operand makes the whole concatenation NULL;
                // row 2 yields "2|2024-03-06 08:00:00|NULL".
                SQLiteCommand command = new SQLiteCommand("SELECT EmployeeID || '|' || ArrivalTime || '|' || COALESCE(DepartureTime, 'NULL') FROM Attendance WHERE AttendanceID = @id", connection);
                command.Parameters.AddWithValue("@id", attendanceId);
                return (string)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Single throws when the dialog has no combo box or more than one, which fails the test.
        /// </summary>
        private static ComboBox Employees(Form form) => form.Controls.OfType<ComboBox>().Single();
        private static CheckBox HasDeparture(Form form) => form.Controls.OfType<CheckBox>().Single();
        // Arrival date, arrival time, departure date, departure time, in the dialog's order.
        private static DateTimePicker Picker(Form form, int index) => form.Controls.OfType<DateTimePicker>().ElementAt(index);
        /// <summary>
        /// Presses whichever button the form registered as its AcceptButton.
        /// </summary>
        private static void Save(Form form) => ((Button)form.AcceptButton).PerformClick();
        private static void Cancel(Form form) => ((Button)form.CancelButton).PerformClick();

        /// <summary>
        /// Opens the dialog with ShowDialog() as the start does and runs one step a timer tick, so
        /// that each step returns to the dialog's message loop. A second timer closes message
        /// boxes and records their captions. Fails when the dialog closes before its last step or
        /// stays open after it.
        /// </summary>
        private DialogResult Run(int attendanceId, int employeeId, params Action<Form>[] steps)
        {
            AttendanceEditForm form = null;
            Exception failure = null;
            int next = 0;
            // These are Windows Forms timers, so ticks run on the UI thread inside ShowDialog's
            // loop and also inside a message box's own modal loop, which is how boxes get closed.
            using (Timer boxes = new Timer { Interval = 50 })
            using (Timer driver = new Timer { Interval = 50 })
            {
                boxes.Tick += (s, e) =>
                {
                    // ToList copies the list first because Close changes Application.OpenForms
                    // while it is being enumerated.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (!(box is AttendanceEditForm))
                        {
                            captions.Add(box.Text);
                            box.Close();
                        }
                    }
                };
                driver.Tick += (s, e) =>
                {
                    try
                    {
                        // A tick after the last step means the steps never closed the dialog.
                        if (next == steps.Length)
                        {
                            throw new InvalidOperationException("The dialog stayed open after its last step.");
                        }
                        // next increases before the step runs, so after a closing last step next
                        // equals steps.Length.
                        steps[next++](form);
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        // Closing ends ShowDialog, so the failure surfaces on the test thread
                        // instead of being lost in the message loop.
                        form.Close();
                    }
                };
                boxes.Start();
                // boxes is already running, so a message box shown while the form is created or
                // loaded is caught too.
                form = new AttendanceEditForm("Data Source=" + file, attendanceId, employeeId);
                driver.Start();
                DialogResult result = form.ShowDialog();
                form.Dispose();
                if (failure != null)
                {
                    // Rethrows with the original stack trace kept.
                    ExceptionDispatchInfo.Capture(failure).Throw();
                }
                // With no steps, next is 0, so this passes only when the dialog closed by itself
                // before the first driver tick.
                Assert.True(next == steps.Length, "The dialog closed before step " + (next + 1) + ".");
                return result;
            }
        }

        [Fact]
        public void OpenShowsEmployeesAndRecord()
        {
            Assert.Equal(DialogResult.Cancel, Run(1, 1, form =>
            {
                ComboBox employees = Employees(form);
                // Sorted by surname and then first name, with the patronymic shown only when it is
                // present.
                Assert.Equal(new[] { "Иванов Алексей", "Иванов Иван Иванович", "Петров Пётр" }, employees.Items.Cast<object>().Select(employees.GetItemText));
                Assert.Equal(1, employees.SelectedValue);
                Assert.Equal(new DateTime(2024, 3, 5), Picker(form, 0).Value.Date);
                Assert.Equal(new TimeSpan(9, 30, 0), Picker(form, 1).Value.TimeOfDay);
                Assert.True(HasDeparture(form).Checked);
                Assert.True(Picker(form, 3).Enabled);
                // Departure is split across two pickers, so the test joins the date of picker 2
                // with the time of picker 3.
                Assert.Equal(new DateTime(2024, 3, 5, 18, 0, 0), Picker(form, 2).Value.Date + Picker(form, 3).Value.TimeOfDay);
            }, Cancel));
            Assert.Equal(DialogResult.Cancel, Run(2, 2, form =>
            {
                Assert.Equal(2, Employees(form).SelectedValue);
                Assert.False(HasDeparture(form).Checked);
                Assert.False(Picker(form, 3).Enabled);
            }, Cancel));
            Assert.Empty(captions);
        }

        [Fact]
        public void SaveWritesEmployeeAndDeparture()
        {
            Assert.Equal(DialogResult.OK, Run(2, 2, form =>
            {
                Employees(form).SelectedValue = 3;
                HasDeparture(form).Checked = true;
                Picker(form, 3).Value = new DateTime(2024, 3, 6, 17, 15, 0);
            }, Save));
            // Arrival is unchanged, while the employee and departure come from the edits.
            Assert.Equal("3|2024-03-06 08:00:00|2024-03-06 17:15:00", Row(2));

            Assert.Equal(DialogResult.OK, Run(1, 1, form => HasDeparture(form).Checked = false, Save));
            Assert.Equal("1|2024-03-05 09:30:00|NULL", Row(1));
            Assert.Empty(captions);
        }

        [Fact]
        public void CancelLeavesRowUnchanged()
        {
            Assert.Equal(DialogResult.Cancel, Run(1, 1, form => Employees(form).SelectedValue = 2, Cancel));
            Assert.Equal("1|2024-03-05 09:30:00|2024-03-05 18:00:00", Row(1));
        }

        [Theory]
        [InlineData("DELETE FROM Attendance")]
        [InlineData("UPDATE Attendance SET ArrivalTime = 'вчера'")]
        [InlineData("DELETE FROM Attendance; DELETE FROM Employees")]
        public void UnloadableRecordShowsErrorAndCloses(string damage)
        {
            // The three cases are: no row, an arrival text that cannot be parsed, and no rows at
            // all; each expects one error box and a Cancel with no steps.
            Execute(damage);
            Assert.Equal(DialogResult.Cancel, Run(1, 1));
            Assert.Equal(new[] { "Ошибка" }, captions);
        }

        [Fact]
        public void MissingEmployeeWarnsAndSelectsFirst()
        {
            // No employee has ID 42, so the form warns and falls back to the first item.
            Run(1, 42, form => Assert.Equal(0, Employees(form).SelectedIndex), Cancel);
            Assert.Equal(new[] { "Предупреждение" }, captions);
        }

        [Fact]
        public void EarlierDepartureIsRefusedUntilCorrected()
        {
            // Departure 08:00 is before arrival 09:30 and is refused; the third step still runs,
            // which shows that Save left the dialog open. A departure equal to the arrival is then
            // accepted.
            Assert.Equal(DialogResult.OK, Run(1, 1,
                form => Picker(form, 3).Value = new DateTime(2024, 3, 5, 8, 0, 0),
                Save,
                form =>
                {
                    Assert.Equal(new[] { "Ошибка валидации" }, captions);
                    Assert.Equal("1|2024-03-05 09:30:00|2024-03-05 18:00:00", Row(1));
                    Picker(form, 3).Value = new DateTime(2024, 3, 5, 9, 30, 0);
                },
                Save));
            Assert.Equal("1|2024-03-05 09:30:00|2024-03-05 09:30:00", Row(1));
            // Confirms that the second save showed no further box.
            Assert.Single(captions);
        }

        [Fact]
        public void DeletedRowShowsErrorAndStaysOpen()
        {
            // The row is deleted after the dialog opens, so Save fails, the dialog stays open, and
            // the Cancel step is still needed to close it.
            Assert.Equal(DialogResult.Cancel, Run(1, 1, form => Execute("DELETE FROM Attendance"), Save, Cancel));
            Assert.Equal(new[] { "Ошибка" }, captions);
        }
    }
}
