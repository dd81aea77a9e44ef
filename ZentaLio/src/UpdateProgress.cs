/*
 * Carries a status message, completion fraction and downloaded byte count.
 */
namespace ZentaLio;

public sealed record UpdateProgress(string Message, double Fraction, long Downloaded);
