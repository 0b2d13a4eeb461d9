/* بديل بسيط لمكتبة Windows Shell32.dll على Linux (تُبنى libShell32.so بـ gcc -shared -fPIC).
   لا توجد سلة محذوفات لـ Windows هنا: SHEmptyRecycleBin تجيب بالنجاح S_OK (0) دون حذف شيء. */
int SHEmptyRecycleBin(void *hwnd, const void *pszRootPath, int dwFlags)
{
    return 0;
}
