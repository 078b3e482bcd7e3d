namespace QuavaRix.Sync;

/// <summary>
/// Progreso de un envío de snapshot. <c>BytesSent</c> es el total de bytes enviados
/// hasta la etapa actual; <c>BytesTotal</c> es el total que se va a subir. Permite
/// pintar una barra de "X MB de Y MB" en el lado que dispara la sync.
/// </summary>
public sealed record SnapshotProgress(string Stage, long BytesSent, long BytesTotal);
