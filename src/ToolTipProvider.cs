/*
 * Maps product display names to fixed tooltip descriptions and attaches them to Produto objects.
 * SetToolTip passes the product's Name to GetToolTipText, which looks it up in the static
 * dictionary, and stores the result in ToolTipText. It returns the same instance, so calls can be
 * chained.
 */
using System.Collections.Generic;
using Installer.Model;

public static class ToolTipProvider
{
    /// <summary>
    /// The reference is readonly but the dictionary is mutable, so any entry added or removed at
    /// runtime changes every later lookup. The collection initializer calls Add, so a duplicate key
    /// here would throw when the class is first used.
    /// </summary>
    public static readonly Dictionary<string, string> PRODUTO_TOOLTIPS = new Dictionary<string, string>
    {
        { "Mellevia Pack (phd)", "Centraliza informações como dados da empresa, sócios e plano de contas para todos os sistemas da linha Pack, eliminando a necessidade de cadastro repetido." },
        { "Ativo Imobilizado", "O Mellevia Ativo automatiza o controle patrimonial, corrigindo monetariamente e depreciando bens de empresas e escritórios contábeis." },
        { "Bank Folha", "Facilita a integração com o banco para pagamentos e operações à distância." },
        { "CIAP", "Controla o crédito de ICMS sobre ativos permanentes, conforme a LC 87/96." },
        { "Financeiro", "Otimiza a gestão de contas a receber e a pagar do seu escritório contábil, garantindo um controle eficiente." },
        { "MONITOR", "O NF-Stock Monitor importa arquivos XML de um diretório local." },
        { "MONITORAGENTE", "É uma ferramenta que verifica arquivos XML para garantir que as integrações estão funcionando corretamente." },
        { "Pack CRM", "Centraliza dados dos clientes, oferecendo um atendimento personalizado e eficiente, eliminando o uso de papel." },
        { "Pack Tarefas", "Permite a gestão eficiente de prazos e obrigações, com visão gerencial de todas as tarefas do escritório." },
        { "Ponto", "Facilita o controle de ponto dos funcionários via computador, sem necessidade de relógios eletrônicos, e oferece análise gerencial." },
        { "Protocolo", "Organiza e controla o fluxo de documentos entre o escritório e os clientes, registrando quem os retirou e entregou." },
        { "RH", "Gera informações detalhadas sobre candidatos e funcionários, facilitando a avaliação e o conhecimento da equipe." },
        { "Scan", "GED resolve problemas de organização de documentos, permitindo arquivar e imprimir documentos quando necessário." },
    };

    public static string GetToolTipText(string productName)
    {
        // The dictionary uses the default case-sensitive comparer, so a name that differs from a
        // key only in letter case gets no tooltip. A null productName makes TryGetValue throw
        // ArgumentNullException.
        if (PRODUTO_TOOLTIPS.TryGetValue(productName, out string tooltip))
        {
            return tooltip; // Retorna o texto do tooltip
        }
        return null; // Retorna null se não encontrar
    }
}
public static class ProdutoExtensions
{
    /// <summary>
    /// Mutates the given product in place rather than copying it.
    /// </summary>
    public static Produto SetToolTip(this Produto produto)
    {
        // Overwrites any existing tooltip, setting it to null when the name has no entry.
        produto.ToolTipText = ToolTipProvider.GetToolTipText(produto.Name);
        return produto;
    }
}
