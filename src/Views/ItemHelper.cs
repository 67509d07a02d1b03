/*
 * Keeps a three-state tick mark in sync between product lines and their products, using attached
 * properties on the model objects. Ticking or unticking a line pushes the value down to every
 * member and to the line's toggle button. Ticking a product recounts its siblings, found through
 * the Parent attached property, and sets the line to true, false or null for a mixed state. On the
 * PACK line, ticking a product also ticks related entries. A static event is raised after each
 * line change so a view can re-check whether anything is selected.
 */
using System.Linq;
using System.Windows;
using Installer.Model;

namespace Installer.Views
{
    public class ItemHelper : DependencyObject
    {
        public delegate void ProductsSelectChanged();
        /// <summary>
        /// Static, so it is shared by every subscriber rather than tied to one view instance.
        /// </summary>
        public static event ProductsSelectChanged OnProductsSelectChanged;

        /// <summary>
        /// Nullable so that null can mark a line whose members are only partly ticked; the default
        /// of false means nothing starts ticked.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.RegisterAttached("IsChecked",
            typeof(bool?),
            typeof(ItemHelper),
            new PropertyMetadata(false, OnIsCheckedPropertyChanged));

        public static void SetIsChecked(DependencyObject element, bool? IsChecked)
        {
            element.SetValue(IsCheckedProperty, IsChecked);
        }
        public static bool? GetIsChecked(DependencyObject element)
        {
            return (bool?)element.GetValue(IsCheckedProperty);
        }
        
        /// <summary>
        /// Called only for a product on the PACK line that has just been ticked. The early return
        /// for the two PHD names stops the nested callback, raised when a PHD entry gets ticked
        /// below, from coming back here.
        /// </summary>
        private static void SetCheckedPHD(DependencyObject d)
        {
            var item = d as Produto;
            
            var linhaProduto = item.GetValue(ParentProperty) as LinhaProduto;
            if (item.Name == "PHD" || item.Name == "Mellevia Pack (phd)")
                return;

            // The pack PHD variant is preferred and only one PHD entry gets ticked. Items that are
            // already ticked are not ticked again, so the callback does not run again for them.
            var libpackPHD = linhaProduto.Members.Find(x => x.Name == "Mellevia Pack (phd)");
            if (libpackPHD != null)
            {
                if (GetIsChecked(libpackPHD) == false)
                    SetIsChecked(libpackPHD, true);
            }
            else
            {
                var phd = linhaProduto.Members.Find(x => x.Name == "PHD" && GetIsChecked(x) == false);
                if (phd != null)
                    SetIsChecked(phd, true);
            }
        }

        /// <summary>
        /// Looks only within the changed product's own line, and acts only when that product has
        /// the given name.
        /// </summary>
        private static void SetCheckedProductByDependency(DependencyObject d, string productName, string moduleName)
        {
            var item = d as Produto;
            var linhaProduto = item.GetValue(ParentProperty) as LinhaProduto;
            if (item.Name == productName)
            {
                var module = linhaProduto.Members.Find(x => x.Name == moduleName && GetIsChecked(x) == false);
                if (module != null)
                    SetIsChecked(module, true);
            }
        }

        /// <summary>
        /// WPF runs this callback only when the stored value actually changes, and that is what
        /// ends the back-and-forth between the line branch and the product branch.
        /// </summary>
        private static void OnIsCheckedPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            //Quando uma linha é clicada
            if (d is LinhaProduto linha)
            {
                bool? isChecked = (bool?)e.NewValue;
                // Null comes from the product branch when siblings are mixed. Returning here
                // leaves the members as they are, because falling through would write null onto
                // every one of them. In this state the button is shown as checked.
                if (isChecked == null)
                {
                    if (linha.Button != null)
                        linha.Button.IsChecked = true;

                    OnProductsSelectChanged.Invoke();
                    return;
                }

                // Each member that changes re-enters through the product branch and recounts the
                // line. Example with three unticked members and the line set to true: after the
                // first and second the line briefly becomes null, and after the third the count
                // gives true again.
                foreach (var membro in linha.Members)
                    SetIsChecked(membro, (bool?)e.NewValue);

                if (linha.Button != null)
                    linha.Button.IsChecked = (bool?)e.NewValue;

                OnProductsSelectChanged.Invoke();
            }

            //Quando a caixo a seleção do produto é clicado
            if (d is Produto produto)
            {
                // Relies on Parent having been set on every product before any is ticked.
                var linhaProduto = (d as Produto).GetValue(ParentProperty) as LinhaProduto;
                if (linhaProduto.Name == "PACK" && GetIsChecked(d) == true)
                {
                    SetCheckedPHD(d);
                    SetCheckedProductByDependency(d, "Escrita Fiscal", "CIAP");
                }

                // Example: two ticked and one unticked gives 2 and 1, so the line becomes null;
                // three ticked gives 3 and 0, so true; none ticked falls through to false. Members
                // holding null are counted in neither total.
                int countSelected = linhaProduto.Members.Where(x => GetIsChecked(x) == true).Count();
                int countUnselected = linhaProduto.Members.Where(x => GetIsChecked(x) == false).Count();

                if (countUnselected > 0 && countSelected > 0)
                    SetIsChecked((d as Produto).GetValue(ParentProperty) as DependencyObject, null);
                else if (countSelected > 0)
                    SetIsChecked((d as Produto).GetValue(ParentProperty) as DependencyObject, true);
                else
                    SetIsChecked((d as Produto).GetValue(ParentProperty) as DependencyObject, false);
            }
        }

        /// <summary>
        /// Parent holds a product's owning line. Visible holds the bool written by the search
        /// filter. Neither has a change callback.
        /// </summary>
        public static readonly DependencyProperty ParentProperty = DependencyProperty.RegisterAttached("Parent", typeof(object), typeof(ItemHelper));
        public static readonly DependencyProperty VisibleProperty = DependencyProperty.RegisterAttached("Visible", typeof(object), typeof(ItemHelper));

        public static void SetParent(DependencyObject element, object Parent)
        {
            element.SetValue(ParentProperty, Parent);
        }
        public static object GetParent(DependencyObject element)
        {
            return element.GetValue(ParentProperty);
        }
    }
}
