/*
 * A named product line with its products and the toggle button that shows it; classifying the line
 * is left to LINHAS, which trims and upper-cases the name.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using Installer.Dto;
using System.Linq;

namespace Installer.Model
{
    public class LinhaProduto : DependencyObject
    {
        public string Name { get; private set; }

        public List<Produto> Members { get; set; }

        public ToggleButton Button { get; set; }

        public LinhaProduto(string name, List<Produto> members)
        {
            Name = name;
            Members = members;
        }

        /// <summary>
        /// Each entry in dto.produtos is converted with Produto.Create, keeping its order.
        /// </summary>
        public static LinhaProduto Create(ClienteProdutosDto dto)
        {
            return new LinhaProduto(dto.linha, dto.produtos.Select(p => Produto.Create(p)).ToList());
        }

        /// <summary>
        /// For example " pack " counts as a default line because LINHAS normalizes it to PACK.
        /// </summary>
        public bool IsDefaultLine()
        {
            return LINHAS.IsDefault(Name);
        }

        public bool IsAllowedSilentMode()
        {
            return LINHAS.IsAllowedSilentMode(Name);
        }

        public bool IsUtisLine()
        {
            return LINHAS.IsUtisLine(Name);
        }
    }
}
