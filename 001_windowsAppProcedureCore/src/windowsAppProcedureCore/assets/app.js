// 应用脚本：原生端校验哈希后注入页面。
// 原生端通过 topAppNotice(json) 发来通知，json 为 {key, dataParams} 的字符串。
function topAppNotice(json) {
  var notice = JSON.parse(json);
  var item = document.createElement('li');
  item.textContent = notice.key + ' ' + JSON.stringify(notice.dataParams);
  document.getElementById('notices').appendChild(item);
}

// 页面就绪后告诉原生端，主窗口据此收起加载动画、显示页面。
if (window.myApi) {
  myApi.mainLoadNewSuccess();
}
