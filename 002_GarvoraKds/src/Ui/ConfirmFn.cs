/*
 * Signature for asking for confirmation before onConfirm runs.
 */
using System;
using Avalonia.Media;

namespace Garvora.Kds.Ui;

public delegate void ConfirmFn(string title, string message, string confirmLabel, Color confirmColor,
                               string testId, Action onConfirm);
