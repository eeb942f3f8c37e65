/*
 * Immutable record pairing a POS command id with its gesture, caption and description text.
 */
namespace GalnoTec.Application.Keyboard;

public sealed record PosCommandDefinition(
    PosCommandId Id,
    string Gesture,
    string Caption,
    string Description);
