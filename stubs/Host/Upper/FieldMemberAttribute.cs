// Stand-in for the upper host's ClumsyCore.FieldMemberAttribute (host-editable/visible field marker).
namespace ClumsyCore
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class FieldMemberAttribute : Attribute
    {
        public FieldMemberAttribute() { }

        public FieldMemberAttribute(CommonUsage.ACCPermission permission = CommonUsage.ACCPermission.Operator, string desc = null)
        {
            this.permission = permission;
            this.desc = desc;
        }

        public CommonUsage.ACCPermission permission;
        public string desc;
        public bool upload;
    }
}
