/*
 * Builds three lookup tables, each from one status enum, mapping every value name to an icon path
 * and the text of its Description attribute. Restauracao and InstalacaoPostgresql are separate
 * dictionaries filled from the same STATUS_DB values.
 */
using Installer.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Installer.Classes
{
    /// <summary>
    /// Icon and text shown for each status, keyed by the name of the enum value.
    /// </summary>
    public static class Status
    {
        public class StatusInfo
        {
            public string icon { get; set; }
            public string descricao { get; set; }
        }

        public static readonly Dictionary<string, StatusInfo> Produto = Create<STATUS>();
        public static readonly Dictionary<string, StatusInfo> Restauracao = Create<STATUS_DB>();
        public static readonly Dictionary<string, StatusInfo> InstalacaoPostgresql = Create<STATUS_DB>();

        private static Dictionary<string, StatusInfo> Create<T>() where T : Enum
        {
            // For example, a value named BAIXANDO gets ".../img/baixando.png". A value without
            // [Description] makes [0] throw inside the static initializer, so the first use of
            // Status fails.
            return Enum.GetNames(typeof(T)).ToDictionary(name => name, name => new StatusInfo
            {
                icon = $"/Installer;component/Assets/img/{name.ToLowerInvariant()}.png",
                descricao = ((DescriptionAttribute)typeof(T).GetField(name).GetCustomAttributes(typeof(DescriptionAttribute), false)[0]).Description
            });
        }
    }
}
