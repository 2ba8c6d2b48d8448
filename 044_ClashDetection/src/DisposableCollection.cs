using System;
using System.Collections.Generic;

// <summary>
// Helper класс для работы со списком объектов, которые реализуют IDisposable 
// с общим использованием в конструкции using
// Например, если есть список доск, которые требуется заблокировать в одно и то же время на изменения
// При блокировке доски на изменения (boardsMgr.SetDependentUpdate) возвращается объект IDisposable
// т.е. создание списка таких объектов и использование конструкции using (new DisposableCollection(disposables))
// является чуть более изящным решением, чем выход из блокировок по наступлению событий, например
// </summary>
 
public sealed class DisposableCollection : IDisposable
{
    IList<IDisposable> items;
    
    /// <summary>
    /// The list is kept by reference, not copied; items added before Dispose are disposed too.
    /// </summary>
    public DisposableCollection(IList<IDisposable> items)
    {
        this.items = items;
    }
    
    /// <summary>
    /// Every item is disposed in list order. An exception from one item is swallowed so the rest
    /// are still disposed.
    /// </summary>
    public void Dispose()
    {
        foreach(var d in items)
            try {
                d.Dispose();
            } 
            catch { //пусть пока так, чтобы один объект, обгадивший процесс освобождения ресурсов, 
                    //не смог перевернуть процедуру Dispose всех объектов
            }    
    }
}
