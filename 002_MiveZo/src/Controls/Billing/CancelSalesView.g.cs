namespace MiveZo.Controls.Billing
{
    public partial class CancelSalesView : global::Microsoft.Maui.Controls.ContentView
    {
        private sealed class XamlCDataTemplates
        {
            private static global::System.ValueTuple<global::MiveZo.DS.Entities.SalesBillLineDetail, bool> __DataTemplate_Controls_Billing_CancelSalesView_xaml_260_LoadDataFn(global::MiveZo.DS.Entities.SalesBillLineDetail arg)
            {
               var b = arg;
               return (b, true);
            }
            private static global::System.ValueTuple<string, bool> __DataTemplate_Controls_Billing_CancelSalesView_xaml_264_LoadDataFn(global::MiveZo.DS.Entities.SalesBillLineDetail arg)
            {
               var b = arg;
               return 
               b is MiveZo.DS.Entities.SalesBillLineDetail __val && __val is not null ? 
               (__val.DisplayLine, true)
               : default;
            }
            private static object __DataTemplate_Controls_Billing_CancelSalesView_xaml_262_LoadDataFn(global::MiveZo.DS.Entities.SalesBillLineDetail b)
            {
               return b;
            }
        }
    }
}
