/*
 * Defines four message kinds, information, success, warning and error, for the desktop's message
 * dialogs to choose between.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using ConnectAudit.Storage;

namespace ConnectAudit.Desktop;

internal enum ConnectAuditMessageKind
{
    Information,
    Success,
    Warning,
    Error
}
