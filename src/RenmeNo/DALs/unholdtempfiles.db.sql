-- unholdtempfiles.db 的表（Id 用 AUTOINCREMENT，DAL 会重置 sqlite_sequence）；NortaRix.Lib.SQLite 的 DbBase.InitDbFiles 在每个作用域的库文件上执行本脚本
CREATE TABLE IF NOT EXISTS UnholdDirectory (Id INTEGER PRIMARY KEY AUTOINCREMENT, DirectoryPath TEXT, CreateTime DATETIME);
