using System;
using System.Windows.Forms;

namespace SystemCleaner
{
    /// <summary>
    /// Text rendering default must be set before any form is created, or Windows Forms throws an
    /// exception.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// نقطة الدخول الرئيسية للتطبيق.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // تمكين الأنماط المرئية لتطبيقات Windows Forms
            Application.EnableVisualStyles();
            // تحديد إعدادات الرسم النصي المتوافقة
            Application.SetCompatibleTextRenderingDefault(false);
            // تشغيل النموذج الرئيسي
            Application.Run(new منظف_النظام.MainForm());
        }
    }
}
