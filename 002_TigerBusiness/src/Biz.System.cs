using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Tiger.IBusiness;
using Rhea.Common;
using Tiger.Model;
using SqlSugar;

namespace Tiger.Business
{
    public partial class Biz
    {
        /// <summary>
        /// The message of the last error met while building a menu tree.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// The menus under funcCode that the user may see, each with its children: the same build
        /// as getMenuList, one level down.
        /// </summary>
        private async Task<List<MenuItem>> GetChildrenMenus(string userid, string funcCode, string granFlag)
        {
            return JsonConvert.DeserializeObject<List<MenuItem>>(await getMenuList(userid, funcCode));
        }

        /// <summary>
        /// True when one of the user's groups holds a role whose role-menu rows hold this menu
        /// (SYS_ROLE_MENU.FUNC_CODE keeps the menu's ID, as SaveMenu and SaveRole store it).
        /// </summary>
        private static bool SecurityCheck(SYS_MENU menu, string userid)
        {
            var users = Db.Queryable<SYS_USER>().Where(u => u.USER_ID == userid).ToList().Select(u => u.ID).ToList();
            var groups = Db.Queryable<SYS_USERINGROUP>().Where(g => users.Contains(g.USER_ID)).ToList().Select(g => g.USERGROUP_CODE).ToList();
            var roles = Db.Queryable<SYS_USERGROUP_ROLE>().Where(r => groups.Contains(r.USERGROUP_CODE)).ToList().Select(r => r.ROLE_CODE).ToList();
            return Db.Queryable<SYS_ROLE_MENU>().Any(m => m.FUNC_CODE == menu.ID && roles.Contains(m.ROLE_CODE));
        }


        /// <summary>
        /// Builds the menus directly under rootCode, each with its children, as indented JSON. On
        /// an error it returns the menus built so far, possibly an empty array, and keeps the
        /// message in LastError.
        /// </summary>
        public async Task<string> getMenuList(string userid, string rootCode)
        {
            List<MenuItem> menus = new List<MenuItem>();
            try
            {
                //所有子菜单
                var dt = Db.Queryable<SYS_MENU>().Where(t => t.PFUNC_CODE == rootCode);

                //admin 超级管理员
                if (userid != "admin")
                {
                    dt = dt.Where(t => t.ALLOW_FLAG == "Y" && SecurityCheck(t, userid));
                }

                var ndts = await dt.ToListAsync();
                // Sorting by SEQ_NO happens in memory, after loading, and sets the order of the
                // menu items.
                var rdts = ndts.OrderBy(x=>x.SEQ_NO);

                //再生成MenuItem
                foreach (var rdt in rdts)
                {
                    var item = new MenuItem()
                    {
                        FUNC_CODE = rdt.FUNC_CODE,
                        FUNC_NAME = rdt.FUNC_NAME,
                        FUNC_ICON = rdt.FUNC_ICON,
                        FUNC_URL = rdt.FUNC_URL,
                        SEQ_NO = rdt.SEQ_NO,
                        GRAN_FLAG = rdt.GRAN_FLAG,
                        children = await GetChildrenMenus(userid, rdt.FUNC_CODE, rdt.GRAN_FLAG),
                    };
                    menus.Add(item);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            // Reference loops are skipped, so a cyclic reference does not stop serialization.
            var setting = new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };

            return JsonConvert.SerializeObject(menus, Formatting.Indented, setting);
        }
    }
}
