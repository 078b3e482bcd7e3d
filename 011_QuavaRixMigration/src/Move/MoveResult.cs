namespace QuavaRix.Migration.Move;

/// <summary>Evento de progreso emitido por el copiador.</summary>
public sealed record MoveProgress(string Phase, long RowsDone, long RowsTotal, int TablesDone, int TablesTotal);

/// <summary>Final de la copia de una tabla: filas copiadas, digest de origen y excepciones.</summary>
public sealed record TableCopy(string Table, long Rows, string Digest, long Exceptions);

/// <summary>Resultado del movimiento completo: huella, origen, planes, reanudación, diagnósticos y tiempos por fase.</summary>
public sealed record MoveResult(SourceFingerprint Fingerprint, MoveSource Source, IReadOnlyList<TablePlan> Plans, bool Resumed, IReadOnlyList<string> Findings, TimeSpan Elapsed, IReadOnlyDictionary<string, TimeSpan> Phases);
