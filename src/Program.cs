using System;
using System.Windows.Forms;

namespace WindowsFormsApp1
{
    static class Program
    {
        /// <summary>
        /// Opens the edit dialog for one record: WindowsFormsApp1.exe database AttendanceID EmployeeID,
        /// and prints the DialogResult (OK or Cancel) that it returns.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Использование: WindowsFormsApp1.exe <файл базы> <AttendanceID> <EmployeeID>");
                Environment.ExitCode = 1;
                return;
            }

            using (AttendanceEditForm form = new AttendanceEditForm("Data Source=" + args[0], int.Parse(args[1]), int.Parse(args[2])))
            {
                Console.WriteLine(form.ShowDialog());
            }
        }
    }
}
