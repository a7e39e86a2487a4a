/*
 * Shows log text from a UnityLogSink in a TextMeshPro label inside a scroll view, trimmed to a
 * character limit, with a button that saves the log to a file. Initialize subscribes to the sink's
 * MessageLogged event and loads the sink's full text. After that, the event handler queues each
 * message under a lock, and Update appends the queue to the display once per frame. When the text
 * changes, a flag asks LateUpdate to rebuild the layout and scroll to the bottom once the new text
 * has been measured.
 */
using SerenityLauncher.Loggers;
using System;
using System.Collections.Concurrent;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SerenityLauncher.UI
{
    public sealed class UnityLoggerView : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private TMP_Text _logText;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private Button _saveToFileButton;

        [Header("Display")]
        [SerializeField] private int _maxDisplayedCharacters = 50000;
        [SerializeField] private bool _autoScrollToBottom = true;

        /// <summary>
        /// Guards only the pending queue; the display builder is used only from Update and
        /// Initialize.
        /// </summary>
        private readonly object _queueLock = new();
        private readonly System.Collections.Generic.Queue<string> _pendingMessages = new();
        private readonly StringBuilder _displayBuilder = new();
        private UnityLogSink _sink;
        private bool _isInitialized;
        private bool _shouldScrollToBottom;

        /// <summary>
        /// Passing the same sink again does nothing. A different sink replaces the old one after
        /// the old subscription is removed, so only one sink feeds the view. Either way, the
        /// display is then rebuilt from the sink's text.
        /// </summary>
        public void Initialize(UnityLogSink sink)
        {
            if (sink == null)
            {
                throw new ArgumentNullException(nameof(sink));
            }

            if (_isInitialized)
            {
                if (ReferenceEquals(_sink, sink))
                {
                    return;
                }

                if (_sink != null)
                {
                    _sink.MessageLogged -= HandleMessageLogged;
                }
            }

            _sink = sink;
            _sink.MessageLogged += HandleMessageLogged;
            _isInitialized = true;

            Refresh();
        }

        /// <summary>
        /// The save button is wired in Awake, independent of Initialize; SaveToFile checks for a
        /// sink itself.
        /// </summary>
        private void Awake()
        {
            if (_saveToFileButton != null)
            {
                _saveToFileButton.onClick.AddListener(SaveToFile);
            }
        }

        private void Update()
        {
            FlushPendingMessages();
        }

        /// <summary>
        /// Runs after Update's flush in the same frame. The canvas and layout are forced to rebuild
        /// so the content height includes the new text before scrolling; a vertical normalized
        /// position of 0 is the bottom.
        /// </summary>
        private void LateUpdate()
        {
            if (!_shouldScrollToBottom || _scrollRect == null)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            // _logText is not checked here because the scroll flag is set only by methods that
            // return early when _logText is missing.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_logText.rectTransform);

            if (_scrollRect.content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollRect.content);
            }

            _scrollRect.verticalNormalizedPosition = 0f;
            _shouldScrollToBottom = false;
        }

        private void OnDestroy()
        {
            if (_saveToFileButton != null)
            {
                _saveToFileButton.onClick.RemoveListener(SaveToFile);
            }

            if (_sink != null)
            {
                _sink.MessageLogged -= HandleMessageLogged;
            }
        }

        /// <summary>
        /// Blank messages are dropped before queuing.
        /// </summary>
        private void HandleMessageLogged(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            lock (_queueLock)
            {
                _pendingMessages.Enqueue(message);
            }
        }

        /// <summary>
        /// Drains the whole queue at once, putting a line break before every message except the
        /// first in an empty display, so one text assignment covers many messages.
        /// </summary>
        private void FlushPendingMessages()
        {
            if (_logText == null)
            {
                return;
            }

            bool hasChanges = false;

            lock (_queueLock)
            {
                while (_pendingMessages.Count > 0)
                {
                    var message = _pendingMessages.Dequeue();

                    if (_displayBuilder.Length > 0)
                    {
                        _displayBuilder.AppendLine();
                    }

                    _displayBuilder.Append(message);
                    hasChanges = true;
                }
            }

            if (!hasChanges)
            {
                return;
            }

            // Trimming happens after appending, so the limit applies to the combined text.
            TrimDisplayedTextIfNeeded();
            _logText.text = _displayBuilder.ToString();

            if (_autoScrollToBottom && _scrollRect != null)
            {
                _shouldScrollToBottom = true;
            }
        }

        /// <summary>
        /// Queued messages are discarded, and the display is replaced by the sink's full text, then
        /// trimmed and scrolled like a normal flush.
        /// </summary>
        private void Refresh()
        {
            if (_logText == null || _sink == null)
            {
                return;
            }

            lock (_queueLock)
            {
                _pendingMessages.Clear();
            }

            _displayBuilder.Clear();
            _displayBuilder.Append(_sink.GetAllText());

            TrimDisplayedTextIfNeeded();
            _logText.text = _displayBuilder.ToString();

            if (_autoScrollToBottom && _scrollRect != null)
            {
                _shouldScrollToBottom = true;
            }
        }

        /// <summary>
        /// Keeps the last _maxDisplayedCharacters characters, then also drops everything up to the
        /// first line break so the text starts on a whole line. For example, with a limit of 10 and
        /// 14 characters, the first 4 characters go, plus the rest of that partial line. The result
        /// can be shorter than the limit, and if no line break remains the partial line is kept.
        /// </summary>
        private void TrimDisplayedTextIfNeeded()
        {
            if (_maxDisplayedCharacters <= 0)
            {
                return;
            }

            if (_displayBuilder.Length <= _maxDisplayedCharacters)
            {
                return;
            }

            int removeCount = _displayBuilder.Length - _maxDisplayedCharacters;
            _displayBuilder.Remove(0, removeCount);

            var text = _displayBuilder.ToString();
            int firstNewLineIndex = text.IndexOf(Environment.NewLine, StringComparison.Ordinal);

            if (firstNewLineIndex >= 0)
            {
                _displayBuilder.Remove(0, firstNewLineIndex + Environment.NewLine.Length);
            }
        }

        /// <summary>
        /// The file name is stamped with local time to the second, so two saves in the same second
        /// ask the sink for the same name. Failures are written to the Unity console and not
        /// rethrown.
        /// </summary>
        private void SaveToFile()
        {
            if (_sink == null)
            {
                Debug.LogWarning("Log sink not initialized.", this);
                return;
            }

            try
            {
                string path = _sink.SaveToPersistentDataPath($"launcher-log-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                Debug.Log($"Saved log to {path}", this);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Failed to save log file: {ex}", this);
            }
        }
    }
}
