/*
 * Lets code broadcast a new language code to subscribers through a plain .NET event.
 */
using System.IO; // 添加 System.IO 命名空间
using System.Windows; // 确保存在 System.Windows 命名空间
namespace JALRELIX.V2
{
    //语言改变委托
    public delegate void ChangeLanguageDelegate(string language);

    public class LanguageChangeService
    {
        //语言改变事件
        public event ChangeLanguageDelegate OnChangeLanguage;

        //语言改变管道
        public void ChangeLanguagePublish(string language)
        {
            // Handlers run synchronously on the caller's thread; with no subscribers the call does
            // nothing.
            if (OnChangeLanguage != null)
            {
                OnChangeLanguage(language);
            }
        }
        private bool _isChangingLanguage = false;
    }
}
