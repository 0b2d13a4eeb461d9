/* بديل بسيط لمكتبة Windows psapi.dll على Linux (تُبنى libpsapi.so بـ gcc -shared -fPIC).
   EmptyWorkingSet تجيب بالنجاح (قيمة غير صفرية) دون أن تمس ذاكرة العملية. */
int EmptyWorkingSet(void *hProcess)
{
    return 1;
}
