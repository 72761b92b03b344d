/*
 * Declares a delegate with the standard sender and EventArgs event signature.
 */
using System;

namespace LordaFen.ViewModels;

public delegate void FileFinishedCvtHandler(object sender, EventArgs e);
