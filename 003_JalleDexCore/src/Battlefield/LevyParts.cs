/*
 * Carries four integer levy counts: infantry and bowmen, each as a Ck3 figure and a plain figure.
 */
namespace JalleDex.Core.Battlefield;

public sealed record LevyParts(int InfantryCk3, int Infantry, int BowmenCk3, int Bowmen);
