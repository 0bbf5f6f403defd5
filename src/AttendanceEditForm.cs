/*
 * Shows a modal dialog for editing one attendance record in a SQLite database: which employee it
 * belongs to, the arrival moment and an optional departure moment. The constructor builds the
 * controls, fills the employee list, then loads the record, and closes the form as soon as it is
 * shown if either load fails. Each load and the save open their own connection from the stored
 * connection string. Dates and times are split across a date picker and a time picker. On save
 * they are recombined, validated and written back as text, and the dialog result tells the caller
 * whether a row was updated.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data.SQLite;

namespace WindowsFormsApp1
{
    public class AttendanceEditForm : Form
    {
        /// <summary>
        /// Held so that each load and the save can open a fresh connection; none is kept open
        /// between calls.
        /// </summary>
        private string connectionString;
        private int attendanceId;
        /// <summary>
        /// The employee to preselect in the combo box; if that ID is not in the list, the first
        /// employee is chosen instead.
        /// </summary>
        private int initialEmployeeId;

        private ComboBox cmbEmployees;
        private DateTimePicker dtpArrivalDate;
        private DateTimePicker dtpArrivalTime;
        private DateTimePicker dtpDepartureDate;
        private DateTimePicker dtpDepartureTime;
        private CheckBox chkHasDeparture;

        /// <summary>
        /// The order matters: the employee list is bound before the record is read, and a failed
        /// employee load skips the record load altogether.
        /// </summary>
        public AttendanceEditForm(string connString, int attId, int empId)
        {
            connectionString = connString;
            attendanceId = attId;
            initialEmployeeId = empId;

            InitializeComponent();
            if (!LoadEmployees())
            {
                // Closing inside the constructor is not possible, so a Load handler closes the
                // dialog the moment it is shown, after the error message has appeared.
                Load += (s,e) => Close();
                return;
             }
            if (!LoadAttendanceData())
            {
                Load += (s,e) => Close();
                return;
             }
         }

        /// <summary>
        /// The buttons are anchored Bottom and Right and placed from the current ClientSize, then
        /// ClientSize is shrunk to fit below them. Cancel carries DialogResult.Cancel and closes
        /// the dialog by itself. Save carries no DialogResult, so only BtnSave_Click decides
        /// whether the dialog closes.
        /// </summary>
        private void InitializeComponent()
        {
            Width = 450;
            Height = 300;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = "Редактирование записи посещаемости";

            int currentY = 20;
            int labelWidth = 120;
            int controlX = labelWidth + 30;
            int controlWidth = ClientSize.Width - controlX - 20;

            Label lblEmployee = new Label { Text = "Сотрудник:", Location = new Point(20, currentY), Width = labelWidth, AutoSize = true };
            cmbEmployees = new ComboBox { Location = new Point(controlX, lblEmployee.Top - 3), Width = controlWidth, DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            currentY = cmbEmployees.Bottom + 15;

            Label lblArrivalTime = new Label { Text = "Время прибытия:", Location = new Point(20, currentY), Width = labelWidth, AutoSize = true };
            dtpArrivalDate = new DateTimePicker { Location = new Point(controlX, lblArrivalTime.Top - 3), Width = 120, Format = DateTimePickerFormat.Short, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            dtpArrivalTime = new DateTimePicker { Location = new Point(dtpArrivalDate.Right + 10, dtpArrivalDate.Top), Width = 120, Format = DateTimePickerFormat.Time, ShowUpDown = true, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            currentY = dtpArrivalDate.Bottom + 15;

            chkHasDeparture = new CheckBox { Text = "Есть время убытия", Location = new Point(20, currentY), Width = labelWidth + 50, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            chkHasDeparture.CheckedChanged += ChkHasDeparture_CheckedChanged;
            currentY = chkHasDeparture.Bottom + 5;

            dtpDepartureDate = new DateTimePicker { Location = new Point(controlX, currentY), Width = 120, Format = DateTimePickerFormat.Short, Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            dtpDepartureTime = new DateTimePicker { Location = new Point(dtpDepartureDate.Right + 10, dtpDepartureDate.Top), Width = 120, Format = DateTimePickerFormat.Time, ShowUpDown = true, Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            currentY = dtpDepartureDate.Bottom + 25;

            Button btnSave = new Button { Text = "Сохранить", Location = new Point(controlX, currentY), Width = 100, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnSave.Click += BtnSave_Click;

            Button btnCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(btnSave.Left + 110, btnSave.Top), Width = 100, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

            btnCancel.Location = new Point(ClientSize.Width - btnCancel.Width - 20, ClientSize.Height - btnCancel.Height - 20);
            btnSave.Location = new Point(btnCancel.Left - btnSave.Width - 10, btnCancel.Top);

            Controls.Add(lblEmployee);
            Controls.Add(cmbEmployees);
            Controls.Add(lblArrivalTime);
            Controls.Add(dtpArrivalDate);
            Controls.Add(dtpArrivalTime);
            Controls.Add(chkHasDeparture);
            Controls.Add(dtpDepartureDate);
            Controls.Add(dtpDepartureTime);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);

            ClientSize = new Size(435, btnSave.Bottom + 20);

            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// When unchecked, the departure pickers are reset to the arrival values so they show a
        /// sensible start if the box is ticked again. While unchecked, their values are ignored on
        /// save.
        /// </summary>
        private void ChkHasDeparture_CheckedChanged(object sender, EventArgs e)
        {
            dtpDepartureDate.Enabled = chkHasDeparture.Checked;
            dtpDepartureTime.Enabled = chkHasDeparture.Checked;
            if (!chkHasDeparture.Checked)
            {
                dtpDepartureDate.Value = dtpArrivalDate.Value;
                dtpDepartureTime.Value = dtpArrivalTime.Value;
            }
        }

        /// <summary>
        /// Returns false, after showing a message, when the table is empty or the query throws. The
        /// constructor then closes the dialog.
        /// </summary>
        private bool LoadEmployees()
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    // In SQLite, concatenating with NULL gives NULL, so COALESCE drops both the
                    // space and the middle name when MiddleName is NULL. No trailing space is
                    // left.
                    string query = "SELECT EmployeeID, LastName || ' ' || FirstName || COALESCE(' ' || MiddleName, '') as FullName FROM Employees ORDER BY LastName, FirstName";
                    SQLiteDataAdapter adapter = new SQLiteDataAdapter(query, connection);
                    System.Data.DataTable employees = new System.Data.DataTable();
                    adapter.Fill(employees);

                    if (employees.Rows.Count > 0)
                    {
                        cmbEmployees.DataSource = employees;
                        cmbEmployees.DisplayMember = "FullName";
                        cmbEmployees.ValueMember = "EmployeeID";

                        // Setting SelectedValue to an ID that is not in the list leaves no match,
                        // which the next check catches. The user is warned, and the first employee
                        // is selected instead.
                        cmbEmployees.SelectedValue = initialEmployeeId;
                        if (cmbEmployees.SelectedValue == null || (int)cmbEmployees.SelectedValue != initialEmployeeId)
                        {
                            MessageBox.Show("Не удалось выбрать исходного сотрудника в списке. Возможно, он был удален.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            if (employees.Rows.Count > 0) cmbEmployees.SelectedIndex = 0;
                            else return false;
                        }
                        return true;
                    }
                    else
                    {
                        MessageBox.Show("Нет сотрудников для выбора.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке списка сотрудников: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Fills the arrival and departure pickers from the record with the given ID. Returns false
        /// if the row is missing, the arrival text does not parse, or the query throws.
        /// </summary>
        private bool LoadAttendanceData()
        {
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    string query = "SELECT ArrivalTime, DepartureTime FROM Attendance WHERE AttendanceID = @AttendanceID";
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@AttendanceID", attendanceId);
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                DateTime arrivalTime;
                                // The stored value is read as text and parsed, so the stored
                                // format must be one that DateTime.TryParse accepts under the
                                // current culture.
                                if (DateTime.TryParse(reader["ArrivalTime"]?.ToString(), out arrivalTime))
                                {
                                     // The date picker gets the date part and the time picker gets
                                     // the full value. The time picker shows only the time, and on
                                     // save only its TimeOfDay is used.
                                     dtpArrivalDate.Value = arrivalTime.Date;
                                     dtpArrivalTime.Value = arrivalTime;
                                }
                                else
                                {
                                     MessageBox.Show("Некорректный формат времени прибытия в базе данных.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                     return false;
                                }


                                if (!reader.IsDBNull(reader.GetOrdinal("DepartureTime")))
                                {
                                    DateTime departureTime;
                                    if (DateTime.TryParse(reader["DepartureTime"]?.ToString(), out departureTime))
                                    {
                                        dtpDepartureDate.Value = departureTime.Date;
                                        dtpDepartureTime.Value = departureTime;
                                        // The values are set before Checked so the CheckedChanged
                                        // handler, which only enables the pickers when checking,
                                        // leaves them intact.
                                        chkHasDeparture.Checked = true;
                                    }
                                     else
                                    {
                                        // A departure value that does not parse is treated as no
                                        // departure. Saving then writes NULL over it.
                                        chkHasDeparture.Checked = false;
                                    }
                                }
                                else
                                {
                                    // The checkbox starts unchecked, so setting it false raises no
                                    // CheckedChanged event. That is why the arrival values are
                                    // copied here explicitly.
                                    chkHasDeparture.Checked = false;
                                    dtpDepartureDate.Value = dtpArrivalDate.Value;
                                    dtpDepartureTime.Value = dtpArrivalTime.Value;
                                }
                                return true;
                            }
                            else
                            {
                                MessageBox.Show("Запись посещаемости с указанным ID не найдена.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при загрузке данных записи: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
             // Save sets DialogResult to OK only once the update has touched a row; every failure
             // path leaves it None so the dialog stays open.
             if (cmbEmployees.SelectedValue == null)
            {
                MessageBox.Show("Необходимо выбрать сотрудника.", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                cmbEmployees.Focus();
                return;
            }

            try
            {
                object selectedEmployeeId = cmbEmployees.SelectedValue;

                // The date comes from one picker and the time of day from the other. For example,
                // a date picker at some day plus a time picker at 09:15:30 gives that day at
                // 09:15:30.
                DateTime arrivalTime = dtpArrivalDate.Value.Date.Add(dtpArrivalTime.Value.TimeOfDay);
                DateTime? departureTime = null;

                if (chkHasDeparture.Checked)
                {
                    departureTime = dtpDepartureDate.Value.Date.Add(dtpDepartureTime.Value.TimeOfDay);
                    // The comparison is strict, so a departure equal to arrival is accepted.
                    // Arrival at 09:00 with departure at 08:30 on the same date is rejected.
                    if (departureTime.Value < arrivalTime)
                    {
                        MessageBox.Show("Время убытия не может быть раньше времени прибытия.", "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        DialogResult = DialogResult.None;
                        dtpDepartureTime.Focus();
                        return;
                    }
                }

                using (SQLiteConnection connection = new SQLiteConnection(connectionString))
                {
                    connection.Open();
                    string query = @"UPDATE Attendance SET
                                EmployeeID = @EmployeeID,
                                ArrivalTime = @ArrivalTime,
                                DepartureTime = @DepartureTime
                                WHERE AttendanceID = @AttendanceID";
                    using (SQLiteCommand command = new SQLiteCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@EmployeeID", selectedEmployeeId);
                        // Both times are written as "yyyy-MM-dd HH:mm:ss" text, with seconds kept,
                        // and LoadAttendanceData parses that text back. An unticked departure is
                        // stored as NULL rather than a string.
                        command.Parameters.AddWithValue("@ArrivalTime", arrivalTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@DepartureTime", departureTime.HasValue ? departureTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : (object)DBNull.Value);
                        command.Parameters.AddWithValue("@AttendanceID", attendanceId);

                        int result = command.ExecuteNonQuery();
                        // Zero affected rows means no record has this AttendanceID any more; a
                        // positive count sets DialogResult to OK so the dialog closes.
                        if (result > 0)
                        {
                            DialogResult = DialogResult.OK;
                        }
                        else
                        {
                             MessageBox.Show("Не удалось обновить запись. Возможно, она была удалена.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                             DialogResult = DialogResult.None;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка при сохранении данных: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                 // Keeps the dialog open after any exception from the connection or the update, so
                 // the user can retry or cancel.
                 DialogResult = DialogResult.None;
            }
        }
    }
}
