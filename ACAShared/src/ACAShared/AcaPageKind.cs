/*
 * Names what one printed page of a packet is; AcaSheetPlan orders these kinds into page slots.
 */
namespace ACAShared;

internal enum AcaPageKind { Mailing, Form, Continuation, Blank, Transmittal, Instructions }
