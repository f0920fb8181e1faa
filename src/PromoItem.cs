/*
 * Plain data holder with publicly settable strings, an off flag and a parameterless constructor.
 */
namespace MiroRia {
    public class PromoItem {
        public string id{get;set;}
        public string title{get;set;}
        public string text{get;set;}
        public string ask{get;set;}
        public bool off{get;set;}
        public PromoItem(){}
    }
}
