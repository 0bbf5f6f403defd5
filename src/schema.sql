-- EmployeeID is INT, not INTEGER: System.Data.SQLite fills INT as Int32, which the dialog casts to.
-- Times are TEXT 'yyyy-MM-dd HH:mm:ss', read and written as text by the dialog.
CREATE TABLE Employees (
    EmployeeID INT PRIMARY KEY,
    LastName TEXT NOT NULL,
    FirstName TEXT NOT NULL,
    MiddleName TEXT
);

CREATE TABLE Attendance (
    AttendanceID INTEGER PRIMARY KEY,
    EmployeeID INT REFERENCES Employees(EmployeeID),
    ArrivalTime TEXT NOT NULL,
    DepartureTime TEXT
);
