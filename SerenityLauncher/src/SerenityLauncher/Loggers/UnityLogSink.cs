/*
 * Collects log entries in memory so they can be read back, observed as they arrive, or written to
 * a file. The list is guarded by a lock, so loggers on several threads can append while a reader
 * takes a copy. Blank entries are dropped before they are stored or announced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace SerenityLauncher.Loggers;

public sealed class UnityLogSink
{
  public event Action<string>? MessageLogged;

  private readonly object _lock = new();
  private readonly List<string> _messages = new();

  public IReadOnlyList<string> GetMessages()
  {
    lock (_lock)
    {
      // Returns a copy, so callers can iterate it while other threads keep appending.
      return _messages.ToArray();
    }
  }

  public string GetAllText()
  {
    lock (_lock)
    {
      return string.Join(Environment.NewLine, _messages);
    }
  }

  public void Append(string message)
  {
    if (string.IsNullOrWhiteSpace(message))
    {
      return;
    }

    lock (_lock)
    {
      _messages.Add(message);
    }

    // Raised after the lock is released, on the thread that called Append, so a slow handler does
    // not block other writers.
    MessageLogged?.Invoke(message);
  }

  public string SaveToPersistentDataPath(string fileName)
  {
    if (string.IsNullOrWhiteSpace(fileName))
    {
      throw new ArgumentException("File name cannot be null or empty.", nameof(fileName));
    }

    // The file is overwritten on each save; a rooted fileName replaces the base folder, as
    // Path.Combine does.
    var fullPath = Path.Combine(Application.persistentDataPath, fileName);
    File.WriteAllText(fullPath, GetAllText(), Encoding.UTF8);
    return fullPath;
  }
}
