/*
 * Contract for windows whose showing and hiding are awaitable UniTask operations.
 */
using Cysharp.Threading.Tasks;

namespace SerenityLauncher.UI;

public interface IUIWindow
{
  UniTask Show();
  UniTask Hide();
}
