namespace Zenmetix.App.Modules.Database;

/// <summary>The database engine of a connection; stored by name in baglantilar.json.</summary>
public enum DbKind { SqlServer, MySql, PostgreSql, Sqlite }

/// <summary>What an object in the explorer is; the folders follow this order.</summary>
public enum DbObjectKind { Table, View, Procedure, Function }
