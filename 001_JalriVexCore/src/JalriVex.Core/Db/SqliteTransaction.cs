namespace JalriVex.Core.Db;

/// <summary>A <c>BEGIN</c> ... <c>COMMIT</c> block on one <see cref="SqliteConnection" />.</summary>
public sealed class SqliteTransaction : IDisposable
{
    private readonly SqliteConnection _conn;
    private bool _done;

    internal SqliteTransaction(SqliteConnection conn) => _conn = conn;

    public void Commit()
    {
        if (_done)
        {
            return;
        }
        _conn.Run("COMMIT");
        _done = true;
    }

    public void Rollback()
    {
        if (_done)
        {
            return;
        }
        _done = true;
        _conn.Run("ROLLBACK");
    }

    /// <summary>
    /// Undoes the block unless <see cref="Commit" /> already ran - the usual disposal on any path
    /// that throws before committing.
    /// </summary>
    public void Dispose()
    {
        if (_done)
        {
            return;
        }
        _done = true;
        try
        {
            _conn.Run("ROLLBACK");
        }
        catch (SqliteException)
        {
            // A ROLLBACK that finds no transaction is not worth reporting here.
        }
    }
}
