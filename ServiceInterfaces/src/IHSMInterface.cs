namespace ServiceInterfaces
{
    using Microsoft.Win32;
    using System.Collections.Generic;
    using System.Security.Permissions;

    /// <summary>
    /// Contract for a component that talks to a hardware security module; Init and Connect take the
    /// server data.
    /// </summary>
    public interface IHSMInterface
    {
        // Подключиться к компоненту
        void Init(ServerData sd);
        // Установить подключение
        void Connect(ServerData sd);
        // Закрыть подключение
        void Disconnect();
        // Сгенерировать и напечатать PIN-конверт
        string GenerateRandomPIN(Dictionary<string, string> addData);
        // Напечатать PIN-конверт
        string GenerateExistingPIN(Dictionary<string, string> addData);
    }
}
